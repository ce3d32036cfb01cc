// Stand-in for the Eto.Forms platform that the host program supplies: every control keeps the
// values set on it, Labels print their text, dialogs are shown and answered on the console.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Eto;
using Eto.Forms;

namespace HostApi
{
  public class ConsolePlatform : Platform
  {
    /// <summary>The context of the host's UI thread, the thread that runs commands.</summary>
    public static readonly ConsoleSynchronizationContext UIThreadContext = new ConsoleSynchronizationContext();

    public ConsolePlatform()
    {
      Add(CreateHandler<Application.IHandler>);
      Add(CreateHandler<Dialog.IHandler>);
      Add(CreateHandler<Label.IHandler>);
      Add(CreateHandler<ProgressBar.IHandler>);
      Add(CreateHandler<Button.IHandler>);
      Add(CreateHandler<TableLayout.IHandler>);
      Add(CreateHandler<SelectFolderDialog.IHandler>);
      Add(CreateHandler<MessageBox.IHandler>);
    }

    public override string ID => "Console";

    static T CreateHandler<T>()
    {
      return DispatchProxy.Create<T, ConsoleHandler>();
    }

    /// <summary>
    /// Initializes Eto.Forms with this platform, creates its Application and installs the context
    /// on the calling thread.
    /// </summary>
    public static void Start()
    {
      if (Application.Instance == null)
      {
        new Application(new ConsolePlatform());
      }

      SynchronizationContext.SetSynchronizationContext(UIThreadContext);
    }
  }

  /// <summary>Queues posted callbacks until a modal dialog's loop runs them.</summary>
  public class ConsoleSynchronizationContext : SynchronizationContext
  {
    readonly BlockingCollection<Action> m_callbacks = new BlockingCollection<Action>();

    public override void Post(SendOrPostCallback d, object state)
    {
      m_callbacks.Add(() => d(state));
    }

    internal void RunNext()
    {
      m_callbacks.Take()();
    }
  }

  public class ConsoleHandler : DispatchProxy
  {
    readonly Dictionary<string, object> m_values = new Dictionary<string, object> { { "Enabled", true }, { "Visible", true } };
    volatile bool m_closed;

    protected override object Invoke(MethodInfo method, object[] args)
    {
      var name = method.Name;
      // Unlike Eto's modal loop, this one runs only callbacks posted to UIThreadContext. Ctrl+C
      // clicks the dialog's AbortButton and does not end the process.
      if (name == "ShowModal")
      {
        Console.WriteLine(m_values.GetValueOrDefault("Title"));
        var dialog = (Dialog)m_values["Widget"];
        ConsoleCancelEventHandler abort = (sender, e) =>
        {
          e.Cancel = true;
          ConsolePlatform.UIThreadContext.Post(state => dialog.AbortButton?.PerformClick(), null);
        };
        m_closed = false;
        Console.CancelKeyPress += abort;
        while (!m_closed)
        {
          ConsolePlatform.UIThreadContext.RunNext();
        }

        Console.CancelKeyPress -= abort;
        return null;
      }

      if (name == "Close")
      {
        m_closed = true;
        ConsolePlatform.UIThreadContext.Post(state => { }, null);
        return null;
      }

      if (name == "ShowDialog" && method.DeclaringType == typeof(MessageBox.IHandler))
      {
        Console.WriteLine(m_values.GetValueOrDefault("Caption") + ": " + m_values.GetValueOrDefault("Text"));
        // Returns Ok at once, where Eto's message box waits for the user to pick a button.
        return DialogResult.Ok;
      }

      if (name == "ShowDialog")
      {
        Console.Write(m_values.GetValueOrDefault("Title") + ": ");
        var line = Console.ReadLine();
        // The folder is typed on the console, and an empty line or end of input gives Cancel.
        if (string.IsNullOrEmpty(line))
        {
          return DialogResult.Cancel;
        }

        m_values["Directory"] = line;
        return DialogResult.Ok;
      }

      if (name.StartsWith("set_") && args.Length == 1)
      {
        m_values[name.Substring(4)] = args[0];
        if (name == "set_Text" && m_values.GetValueOrDefault("Widget") is Label)
        {
          Console.WriteLine(args[0]);
        }

        return null;
      }

      if (name.StartsWith("get_") && m_values.TryGetValue(name.Substring(4), out var value))
      {
        return value;
      }

      return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
  }
}
