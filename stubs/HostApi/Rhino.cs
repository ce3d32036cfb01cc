// Stand-in for the host CAD program's API, which is not available here: only the members that the
// plug-in calls, with the host's command line on the console and one open document in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
  public static class RhinoApp
  {
    public static void WriteLine(string message)
    {
      Console.WriteLine(message);
    }

    /// <summary>
    /// Runs the registered command named by the script, Scripted when the name begins with '-';
    /// returns whether it ended in Success.
    /// </summary>
    public static bool RunScript(string script, bool echo)
    {
      var mode = script.StartsWith("-") ? Commands.RunMode.Scripted : Commands.RunMode.Interactive;
      var command = Commands.Command.Registered.FirstOrDefault(c => string.Equals(c.EnglishName, script.TrimStart('-'), StringComparison.OrdinalIgnoreCase));
      if (command == null)
      {
        WriteLine("Unknown command: " + script);
        return false;
      }

      var result = command.RunCommand(RhinoDoc.ActiveDoc, mode);
      WriteLine(command.EnglishName + " ended in " + result);
      return result == Commands.Result.Success;
    }
  }

  public class RhinoDoc
  {
    public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

    public List<Geometry.Mesh> Objects { get; } = new List<Geometry.Mesh>();
  }
}

namespace Rhino.Geometry
{
  public class Mesh
  {
    public List<System.Numerics.Vector3> Vertices { get; } = new List<System.Numerics.Vector3>();
    public List<int[]> Faces { get; } = new List<int[]>();
  }
}

namespace Rhino.PlugIns
{
  public abstract class PlugIn
  {
  }
}

namespace Rhino.Commands
{
  public enum Result
  {
    Success,
    Cancel,
    Failure
  }

  public enum RunMode
  {
    Interactive,
    Scripted
  }

  public abstract class Command
  {
    internal static readonly List<Command> Registered = new List<Command>();

    protected Command()
    {
      Registered.Add(this);
    }

    public abstract string EnglishName { get; }

    protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
  }
}

namespace Rhino.Runtime
{
  public static class HostUtils
  {
    public static void GetCurrentProcessInfo(out string processName, out Version processVersion)
    {
      processName = "Host stand-in";
      processVersion = new Version(7, 0);
    }
  }
}

namespace Rhino.UI
{
  /// <summary>The stand-in has English only.</summary>
  public static class Localization
  {
    public static string LocalizeString(string english, int contextId)
    {
      return english;
    }

    public static string LocalizeString(string english, string comment, int contextId)
    {
      return english;
    }
  }

  public static class LOC
  {
    public static string COMMANDNAME(string english)
    {
      return english;
    }
  }

  public static class RhinoEtoApp
  {
    /// <summary>The stand-in has no main window; Eto's dialogs take a null parent.</summary>
    public static Eto.Forms.Window MainWindow => null;
  }
}
