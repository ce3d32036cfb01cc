// An example host: loads the plug-in as the host program does, then runs the commands typed at
// its prompt until end of input.
using System;
using System.Linq;
using System.Reflection;
using HostApi;
using Rhino;
using Rhino.PlugIns;

using Command = Rhino.Commands.Command;

ConsolePlatform.Start();
var types = Assembly.Load("ObjectCaptureFromPhotos").GetTypes().Where(t => !t.IsAbstract);
foreach (var type in types.Where(typeof(PlugIn).IsAssignableFrom).Concat(types.Where(typeof(Command).IsAssignableFrom)))
{
  Activator.CreateInstance(type);
}

Console.Write("Command: ");
for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
{
  RhinoApp.RunScript(line.Trim(), true);
  Console.Write("Command: ");
}
