using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using HostApi;
using ObjectCaptureFromPhotos;
using Rhino;
using Rhino.PlugIns;
using Xunit;

using Command = Rhino.Commands.Command;
using CaptureCommand = Commands.Commands.ObjectCaptureFromPhotos.ObjectCaptureFromPhotos;

namespace ObjectCaptureFromPhotos.Tests
{
  /// <summary>
  /// Runs the command as the example host does; the tests share the console, the document and the
  /// tool file, so they stay in this one class and run one at a time.
  /// </summary>
  public class ObjectCaptureFromPhotosTests
  {
    static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xE0 };
    /// <summary>
    /// The single capture command created below; tests reach its ProgressForm and ExePath.
    /// </summary>
    static readonly CaptureCommand Capture;

    static ObjectCaptureFromPhotosTests()
    {
      ConsolePlatform.Start();
      var types = typeof(ObjectCaptureFromPhotosPlugin).Assembly.GetTypes().Where(t => !t.IsAbstract);
      // Command constructors add themselves to Command.Registered, which lets RunScript find them
      // by name. ToList forces every instance to be created now.
      var created = types.Where(typeof(PlugIn).IsAssignableFrom).Concat(types.Where(typeof(Command).IsAssignableFrom)).Select(Activator.CreateInstance).ToList();
      // Single throws if the assembly holds no capture command or more than one.
      Capture = created.OfType<CaptureCommand>().Single();
    }

    static string PhotoFolder(int count, string extension, byte[] bytes, string folder = null)
    {
      // With no folder given, a new temporary one is made. Passing a folder adds files to it,
      // which is how one folder gets both extensions.
      folder ??= Directory.CreateTempSubdirectory().FullName;
      for (int i = 0; i < count; i++)
      {
        File.WriteAllBytes(Path.Combine(folder, i + extension), bytes);
      }

      return folder;
    }

    /// <summary>Runs the script with the given answers; returns what it wrote.</summary>
    static string Run(string script, string input, out bool success, Action whileRunning = null)
    {
      // Application is created only once, but the synchronization context belongs to a thread, so
      // it is installed again on the thread running this test.
      ConsolePlatform.Start();
      // The document is static and shared, so meshes left by earlier tests are removed.
      RhinoDoc.ActiveDoc.Objects.Clear();
      var output = new StringWriter();
      Console.SetIn(new StringReader(input));
      Console.SetOut(output);
      if (whileRunning != null)
      {
        // The action runs on another thread about a second after the command starts. It is not
        // awaited, so it still fires if the command ends sooner.
        Task.Delay(1000).ContinueWith(task => whileRunning());
      }

      success = RhinoApp.RunScript(script, false);
      return output.ToString();
    }

    [Fact]
    public void HostLoadsPlugInAndFindsCommandByName()
    {
      Assert.NotNull(ObjectCaptureFromPhotosPlugin.Instance);
      // The lone empty line cancels the folder dialog.
      var output = Run("ObjectCaptureFromPhotos", "\n", out bool success);
      Assert.False(success);
      Assert.Contains("Select folder containing input photos", output);
      Assert.Contains("ObjectCaptureFromPhotos ended in Failure", output);
    }

    [Fact]
    public void CaptureImportsToolMeshWithYMappedToZ()
    {
      // The path answers the folder dialog. Its newline ends that line, and the second newline is
      // an empty answer at the option prompt.
      var output = Run("ObjectCaptureFromPhotos", PhotoFolder(20, ".png", Png) + "\n\n", out bool success);
      Assert.True(success);
      Assert.Contains("detail = preview, sample ordering = unordered, feature sensitivity = normal; 20 photos", output);
      Assert.Contains("Processing photos...", output);
      Assert.Contains("Importing mesh...", output);
      var mesh = Assert.Single(RhinoDoc.ActiveDoc.Objects);
      Assert.Equal(21, mesh.Vertices.Count);
      Assert.Equal(20, mesh.Faces.Count);
      // With MapYtoZ set, FileObj.Read turns (x, y, z) into (x, -z, y). A file vertex (0, 1, 0)
      // therefore arrives as (0, 0, 1).
      Assert.Equal(new Vector3(0, 0, 1), mesh.Vertices.Last());
    }

    [Fact]
    public void OptionsChosenAtPromptReachTool()
    {
      // Each Name=Value line sets one option, matched without regard to case. The final empty line
      // ends the prompt.
      var input = PhotoFolder(20, ".jpg", Jpeg) + "\nDetailLevel=Full\nSampleOrdering=Sequential\nFeatureSensitivity=High\n\n";
      var output = Run("ObjectCaptureFromPhotos", input, out bool success);
      Assert.True(success);
      Assert.Contains("detail = full, sample ordering = sequential, feature sensitivity = high", output);
    }

    [Fact]
    public void FolderWithoutEnoughPhotosIsRefused()
    {
      var output = Run("ObjectCaptureFromPhotos", PhotoFolder(0, ".png", Png) + "\n", out bool success);
      Assert.False(success);
      Assert.Contains("ObjectCaptureFromPhotos: The folder you selected does not appear to contain supported image formats.", output);

      // An empty answer cancels the folder dialog before any check of the photos.
      output = Run("ObjectCaptureFromPhotos", "\n", out success);
      Assert.False(success);
      Assert.DoesNotContain("supported image formats", output);

      // The inner call makes a folder of 10 .png files and the outer call adds 9 .jpg files: 19 in
      // all, one short of 20. The leading '-' runs the command Scripted.
      var mixed = PhotoFolder(9, ".jpg", Jpeg, PhotoFolder(10, ".png", Png));
      output = Run("-ObjectCaptureFromPhotos", mixed + "\n", out success);
      Assert.False(success);
      Assert.Contains("The folder you selected must contain at least 20 supported photos.", output);
    }

    [Theory]
    [InlineData("ObjectCaptureFromPhotos", "MACOS_PRODUCT_VERSION", "11.6", "ObjectCaptureFromPhotos: ObjectCaptureFromPhotos requires macOS Monterey 12.0.1 or later.")]
    [InlineData("-ObjectCaptureFromPhotos", "CPU_BRAND_STRING", "Intel(R) Core(TM) i7", "\nObjectCaptureFromPhotos requires an Apple Silicon Mac.")]
    public void UnsupportedMacIsRefused(string script, string setting, string value, string message)
    {
      // Sets the variable for this process only; the finally block removes it so later tests are
      // unaffected.
      Environment.SetEnvironmentVariable(setting, value);
      try
      {
        var output = Run(script, "", out bool success);
        Assert.False(success);
        // Prepending "\n" lets a message that starts with "\n" match even at the very start of the
        // output.
        Assert.Contains(message, "\n" + output);
        Assert.DoesNotContain("Select folder", output);
      }
      finally
      {
        Environment.SetEnvironmentVariable(setting, null);
      }
    }

    [Fact]
    public void CancelAtPromptOrInProgressDialogImportsNothing()
    {
      var folder = PhotoFolder(20, ".png", Png);
      // Huge matches no listed value, so GetOption returns Cancel.
      var output = Run("ObjectCaptureFromPhotos", folder + "\nDetailLevel=Huge\n", out bool success);
      Assert.Contains("ObjectCaptureFromPhotos ended in Cancel", output);
      Assert.DoesNotContain("Configuration", output);

      // The click is posted, not called directly, so it runs on the test thread inside the
      // progress dialog's ShowModal loop.
      output = Run("ObjectCaptureFromPhotos", folder + "\n\n", out success,
        () => ConsolePlatform.UIThreadContext.Post(state => Capture.ProgressForm.AbortButton.PerformClick(), null));
      Assert.False(success);
      Assert.Contains("ObjectCaptureFromPhotos ended in Cancel", output);
      Assert.DoesNotContain("Processing is complete!", output);
      Assert.Empty(RhinoDoc.ActiveDoc.Objects);
    }

    [Fact]
    public void ToolFailuresEndInFailureWithTheirMessage()
    {
      // Each file holds three junk bytes instead of the fixed photo bytes.
      var output = Run("ObjectCaptureFromPhotos", PhotoFolder(20, ".png", new byte[] { 1, 2, 3 }) + "\n\n", out bool success);
      Assert.False(success);
      Assert.Contains("Camera alignment failed. Ensure that there is sufficient overlap between the images.", output);
      Assert.Contains("ObjectCaptureFromPhotos ended in Failure", output);

      output = Run("ObjectCaptureFromPhotos", PhotoFolder(20, ".png", Png) + "\n\n", out success,
        () => Process.Start("pkill", new[] { "-TERM", "-f", Capture.ExePath }));
      Assert.False(success);
      Assert.Contains("Processing was cancelled", output);
      Assert.Contains("ObjectCaptureFromPhotos ended in Failure", output);
      Assert.Empty(RhinoDoc.ActiveDoc.Objects);
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void BundledToolIsFoundAndMadeExecutable()
    {
      var folder = PhotoFolder(20, ".png", Png) + "\n\n";
      // The finally block moves the tool back so that later tests and the execute-bit check below
      // can run.
      File.Move(Capture.ExePath, Capture.ExePath + ".moved");
      try
      {
        var missing = Run("ObjectCaptureFromPhotos", folder, out bool found);
        Assert.False(found);
        Assert.Contains("Error: Could not find Photogrammetry executable", missing);
      }
      finally
      {
        File.Move(Capture.ExePath + ".moved", Capture.ExePath);
      }

      var mode = File.GetUnixFileMode(Capture.ExePath);
      // Clears every execute bit; the run that follows must succeed and leave user execute set
      // again.
      File.SetUnixFileMode(Capture.ExePath, mode & ~(UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute));
      Run("ObjectCaptureFromPhotos", folder, out bool success);
      Assert.True(success);
      Assert.True(File.GetUnixFileMode(Capture.ExePath).HasFlag(UnixFileMode.UserExecute));
    }
  }
}
