// Stand-in for the host CAD program's command-line options: the prompt is written to the console
// and answered by one line of standard input.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Input
{
  public enum GetResult
  {
    Option,
    Nothing,
    Cancel
  }
}

namespace Rhino.Input.Custom
{
  public class OptionToggle
  {
    internal readonly string[] Values;

    public OptionToggle(bool initialValue, string offValue, string onValue)
    {
      CurrentValue = initialValue;
      Values = new[] { offValue, onValue };
    }

    public bool CurrentValue { get; set; }
  }

  public class CommandLineOption
  {
    internal string EnglishName;
    internal IList<string> Values;
    internal OptionToggle Toggle;

    public int CurrentListOptionIndex { get; internal set; }
  }

  public class GetOption
  {
    readonly List<CommandLineOption> m_options = new List<CommandLineOption>();
    string m_prompt;
    bool m_acceptNothing;
    CommandLineOption m_option;

    public void SetCommandPrompt(string prompt)
    {
      m_prompt = prompt;
    }

    public void AcceptNothing(bool enable)
    {
      m_acceptNothing = enable;
    }

    /// <summary>Returns the option's index; indices start at 1.</summary>
    public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
    {
      m_options.Add(new CommandLineOption { EnglishName = englishOptionName, Values = listValues.ToList(), CurrentListOptionIndex = listCurrentIndex });
      return m_options.Count;
    }

    public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
    {
      m_options.Add(new CommandLineOption { EnglishName = englishName, Values = toggleValue.Values, Toggle = toggleValue, CurrentListOptionIndex = toggleValue.CurrentValue ? 1 : 0 });
      return m_options.Count;
    }

    /// <summary>
    /// Reads one line: empty is Nothing when accepted, Name=Value sets that option and is Option,
    /// anything else (end of input included) is Cancel, as Escape would be.
    /// </summary>
    public GetResult Get()
    {
      Console.Write(m_prompt + " ( " + string.Join("  ", m_options.Select(o => o.EnglishName + "=" + o.Values[o.CurrentListOptionIndex])) + " ): ");
      var line = Console.ReadLine()?.Trim();
      if (line == "" && m_acceptNothing)
      {
        return GetResult.Nothing;
      }

      var parts = (line ?? "").Split('=');
      m_option = parts.Length == 2 ? m_options.FirstOrDefault(o => o.EnglishName.Equals(parts[0].Trim(), StringComparison.OrdinalIgnoreCase)) : null;
      int index = m_option == null ? -1 : m_option.Values.ToList().FindIndex(v => v.Equals(parts[1].Trim(), StringComparison.OrdinalIgnoreCase));
      if (index < 0)
      {
        return GetResult.Cancel;
      }

      m_option.CurrentListOptionIndex = index;
      if (m_option.Toggle != null)
      {
        m_option.Toggle.CurrentValue = index == 1;
      }

      return GetResult.Option;
    }

    public int OptionIndex()
    {
      return m_options.IndexOf(m_option) + 1;
    }

    public CommandLineOption Option()
    {
      return m_option;
    }
  }
}
