/*
 * Builds a Rhino command that turns a folder of photos into a mesh by running a bundled
 * Photogrammetry executable and importing the OBJ file it writes. RunCommand checks the OS version
 * and CPU, asks for an input folder, and checks the images in it. It then collects the detail,
 * ordering and sensitivity options, makes sure the executable can run, starts the tool on a
 * background task and shows PhotogrammetryProgressForm modally. RunPhotogrammetryProcess turns the
 * tool's standard output into integer codes sent through an IProgress<int>, and ReportProgress
 * maps those codes to dialog updates, the mesh import or closing the dialog. The dialog's result
 * decides whether RunCommand cancels the running process or finishes with Success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Eto.Drawing;
using Eto.Forms;

using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.UI;

using Command = Rhino.Commands.Command;

namespace Commands.Commands.ObjectCaptureFromPhotos
{
  /// <summary>
  /// Modal dialog whose result starts as Cancel, so only a Close(Result.Success) from
  /// ReportProgress lets the command succeed; pressing Cancel also yields Cancel.
  /// </summary>
  public class PhotogrammetryProgressForm : Dialog<Result>
  {
    /// <summary>
    /// Public so ReportProgress can change the bar and both labels while the dialog is open.
    /// </summary>
    public ProgressBar ProgressIndicator;
    public Label ProcessingLabel;
    public Label ProcessingProgressLabel;

    public PhotogrammetryProgressForm()
    {
      Title = Localization.LocalizeString("Object Capture From Photos", "Window title for progress dialog in ObjectCaptureFromPhotos", 2266);
      Resizable = false;
      Size = new Size(500, 150);
      Result = Result.Cancel;

      ProcessingLabel = new Label { Text = Localization.LocalizeString("Ingesting data...", "Label above progress bar in ObjectCaptureFromPhotos", 2267) };
      ProcessingLabel.TextAlignment = TextAlignment.Left;

      // The range 0 to 1000 matches the scale ReportProgress uses, where a tool fraction of 0.5
      // arrives as 500.
      ProgressIndicator = new ProgressBar { MaxValue = 1000, Width = 200};

      ProcessingProgressLabel = new Label { Text = "" };
      ProcessingProgressLabel.TextAlignment = TextAlignment.Left;

      DefaultButton = new Button();
      AbortButton = new Button { Text = Localization.LocalizeString("C&ancel", "Cancel button label in ObjectCaptureFromPhotos progress dialog", 2268) };
      AbortButton.Click += (sender, e) => Close(Result.Cancel);
      var cancelLayout = new TableLayout
      {
        Spacing = new Size(5, 5),
        Rows ={new TableRow(null, AbortButton)}
      };

      Content = new TableLayout
      {
        Padding = new Padding(10),
        Spacing = new Size(5, 5),
        Rows ={ProcessingLabel,
              ProgressIndicator,
              ProcessingProgressLabel,
              null, cancelLayout
              }
      };
    }

    void ProgressCloseForm(object sender, EventArgs e)
    {
      Close(Result.Cancel);
    }
  }

  [System.Runtime.InteropServices.Guid("C713839D-C620-4BD1-8A17-F143791D34DA")]
  public class ObjectCaptureFromPhotos : Command
  {
    /// <summary>
    /// Created fresh on each run before the background task starts, because ReportProgress
    /// dereferences it for every reported value.
    /// </summary>
    public PhotogrammetryProgressForm ProgressForm;
    public string InputPath;
    public string OutputPath;
    private string m_detail;
    private string m_sampleOrdering;
    private string m_featureSensitivity;

    public override string EnglishName => LOC.COMMANDNAME("ObjectCaptureFromPhotos");

    public string ExecutingPluginPath
    {
      get
      {
        string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
        UriBuilder uri = new UriBuilder(codeBase);
        string path = Uri.UnescapeDataString(uri.Path);
        return System.IO.Path.GetDirectoryName(path);
      }
    }

    /// <summary>
    /// The executable is expected to sit next to the plug-in assembly; RunCommand checks that it
    /// exists before using it.
    /// </summary>
    public string ExePath =>
      System.IO.Path.Combine(ExecutingPluginPath, "Photogrammetry");

    /// <summary>
    /// Each run creates a GUID-named ObjectCapture- subfolder here to receive the tool's output.
    /// </summary>
    public string TempFolderPath =>
      System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TelteRa", "Rhinoceros");

    /// <summary>
    /// A null or empty value reads back as "preview" and that default is stored, so setting "" and
    /// then reading returns "preview".
    /// </summary>
    public string Detail
    {
      get
      {
        if (string.IsNullOrEmpty(m_detail))
        {
          m_detail = "preview";
        }

        return m_detail;
      }
      set
      {
        m_detail = value;
      }
    }

    public string SampleOrdering
    {
      get
      {
        if (string.IsNullOrEmpty(m_sampleOrdering))
        {
          m_sampleOrdering = "unordered";
        }

        return m_sampleOrdering;
      }
      set
      {
        m_sampleOrdering = value;
      }
    }

    public string FeatureSensitivity
    {
      get
      {
        if (string.IsNullOrEmpty(m_featureSensitivity))
        {
          m_featureSensitivity = "normal";
        }

        return m_featureSensitivity;
      }
      set
      {
        m_featureSensitivity = value;
      }
    }

    /// <summary>
    /// Runs the shell test -x on the executable in the plug-in directory; exit code 0 means it is
    /// executable, and any failure to launch is logged and reported as false.
    /// </summary>
    protected bool IsFileExecutable()
    {
      bool result = false;

      try
      {
        string arguments = "-x Photogrammetry";

        using (Process process = new Process())
        {
          process.StartInfo.FileName = "test";
          process.StartInfo.Arguments = arguments;

          process.StartInfo.WorkingDirectory = ExecutingPluginPath;

          process.StartInfo.CreateNoWindow = true;
          process.StartInfo.RedirectStandardOutput = false;

          if (!process.Start())
            throw new InvalidOperationException("Could not start executable check process");

          process.WaitForExit();

          if (process.ExitCode == 0)
          {
            result = true;
          }
        }

      }
      catch (Exception exc)
      {
        RhinoApp.WriteLine("IsFileExecutable exception");
        RhinoApp.WriteLine(exc.ToString());
      }

      return result;
    }

    /// <summary>
    /// Runs chmod +x through bash in the plug-in directory; the outcome is not checked here, and
    /// RunCommand calls IsFileExecutable again afterwards to confirm it.
    /// </summary>
    protected void AddExecutableAttribute()
    {
      try
      {
        string arguments = "-c \"chmod +x Photogrammetry\"";
        RhinoApp.WriteLine(arguments);

        using (Process process = new Process())
        {
          process.StartInfo.FileName = "/bin/bash";
          process.StartInfo.WorkingDirectory = ExecutingPluginPath;
          process.StartInfo.Arguments = arguments;
          process.StartInfo.CreateNoWindow = true;
          process.StartInfo.RedirectStandardOutput = false;

          if (!process.Start())
            throw new InvalidOperationException("Could not start executable check process");

          process.WaitForExit();

        }
      }
      catch (Exception exc)
      {
        RhinoApp.WriteLine("AddExecutableAttribute exception");
        RhinoApp.WriteLine(exc.ToString());
      }
    }

    /// <summary>
    /// Runs the checks in order and returns Failure or Cancel at the first one that stops; only a
    /// dialog closed with Success leads to the import cleanup and a Success result.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // Check if we are on macOS Monterey
      GetOption goption = new GetOption();
      goption.SetCommandPrompt(Localization.LocalizeString("Capture options", "Title of ObjectCaptureFromPhotos prompt", 2269));
      goption.AcceptNothing(true);

      string osName;
      Version osVersion;
      Rhino.Runtime.HostUtils.GetCurrentProcessInfo(out osName, out osVersion);
      bool isMontereyOrLater = false; // flag to enable command
      // Below major version 8, the OS version comes from sw_vers; e.g. output 12.6 parses with
      // Major 12 and enables the command, while 11.7 leaves it disabled.
      if (osVersion.Major < 8) // macOS & Rhino 7
      {
        try
        {
          using (Process process = new Process())
          {
            // check version number
            process.StartInfo.FileName = "sw_vers";
            process.StartInfo.Arguments = "-productVersion";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;

            if (!process.Start())
              throw new InvalidOperationException("Could not start sw_vers process");

            while (!process.StandardOutput.EndOfStream)
            {
              var version = process.StandardOutput.ReadLine();
              // Lines that do not parse as a version are skipped, and if the process cannot start
              // at all the flag stays false, so the command refuses to run.
              if (System.Version.TryParse(version, out Version parsedVersion))
                isMontereyOrLater = parsedVersion.Major >= 12;
            }

            process.WaitForExit();
          }
        }
        catch
        {
        }
      }
      else // macOS & Rhino 8
      {
        // Here the .NET runtime is trusted to report the macOS version directly, so Major 12 or
        // higher enables the command.
        isMontereyOrLater = Environment.OSVersion.Version.Major >= 12;
      }

      if (!isMontereyOrLater)
      {
        var noSupportMessage = Localization.LocalizeString("ObjectCaptureFromPhotos requires macOS Monterey 12.0.1 or later.", "Error message in ObjectCaptureFromPhotos command when macOS is not current.", 2270);
        if (mode== Rhino.Commands.RunMode.Interactive)
        {
          MessageBox.Show(RhinoEtoApp.MainWindow, noSupportMessage, EnglishName, MessageBoxType.Error);
        }
        else
          Rhino.RhinoApp.WriteLine(noSupportMessage);

        return Rhino.Commands.Result.Failure;
      }

      // Defaults to false, so if sysctl fails or prints nothing the command goes on as if on Apple
      // silicon.
      bool isIntel = false;

      // Check if we are on Apple silicon
      try
      {
        using (Process process = new Process())
        {

          process.StartInfo.FileName = "sysctl";
          process.StartInfo.Arguments = "-n machdep.cpu.brand_string";
          process.StartInfo.UseShellExecute = false;
          process.StartInfo.CreateNoWindow = true;
          process.StartInfo.RedirectStandardOutput = true;

          if (!process.Start())
            throw new InvalidOperationException("Could not start sysctl process");

          while (!process.StandardOutput.EndOfStream)
          {
            var brand = process.StandardOutput.ReadLine();
            // Any output line containing Intel marks the CPU as Intel and stops reading.
            if (brand.Contains("Intel"))
            {
              isIntel = true;
              break;
            }
          }

          process.WaitForExit();
        }
      }
      catch
      {
      }

      if (isIntel)
      {
        var noSupportMessage = Localization.LocalizeString("ObjectCaptureFromPhotos requires an Apple Silicon Mac.", "Error message in ObjectCaptureFromPhotos command when running on an Intel Mac.", 2271);
        if (mode == Rhino.Commands.RunMode.Interactive)
        {
          MessageBox.Show(RhinoEtoApp.MainWindow, noSupportMessage, EnglishName, MessageBoxType.Error);
        }
        else
          Rhino.RhinoApp.WriteLine(noSupportMessage);

        return Rhino.Commands.Result.Failure;
      }

      // Prompt user to select folder containing photos
      var selectDialog = new SelectFolderDialog { Title = Localization.LocalizeString("Select folder containing input photos", 2272) };
      // Cleared first so that a cancelled folder dialog leaves it empty and the command ends with
      // Failure.
      InputPath = null;
      if (selectDialog.ShowDialog(RhinoEtoApp.MainWindow) == DialogResult.Ok)
      {
        InputPath = selectDialog.Directory;
      }

      if (string.IsNullOrEmpty(InputPath))
      {
        return Result.Failure;
      }

      string folderPrefix = "ObjectCapture-";
      string guidStamp = Guid.NewGuid().ToString();
      string folderName = folderPrefix + guidStamp;

      // The output folder is created before the image checks, so a run rejected for missing or too
      // few images has still created it.
      OutputPath = System.IO.Path.Combine(TempFolderPath, folderName);
      Directory.CreateDirectory(OutputPath);

      // Check that at least one of the supported file types is present in the directory

      bool hasPngFiles = Directory.GetFiles(InputPath, "*.png").Length > 0;
      bool hasJpgFiles = Directory.GetFiles(InputPath, "*.jpg").Length > 0;
      bool hasJpegFiles = Directory.GetFiles(InputPath, "*.jpeg").Length > 0;
      bool hasHeicFiles = Directory.GetFiles(InputPath, "*.heic").Length > 0;

      if (!hasPngFiles && !hasJpgFiles && !hasJpegFiles && !hasHeicFiles)
      {
        var noSupportMessage = Localization.LocalizeString("The folder you selected does not appear to contain supported image formats. Supported formats are HEIC, JPG, and PNG.", "Error message in ObjectCaptureFromPhotos command no images are found.", 2273);
        if (mode == Rhino.Commands.RunMode.Interactive)
        {
          MessageBox.Show(RhinoEtoApp.MainWindow, noSupportMessage, EnglishName, MessageBoxType.Error);
        }
        else
          Rhino.RhinoApp.WriteLine(noSupportMessage);

        return Rhino.Commands.Result.Failure;
      }

      // The 20-photo minimum counts the supported photos of all extensions together.
      int minPhotos = 20;

      // Each extension is counted with its own search and the results are added; e.g. 12 JPG plus
      // 8 HEIC gives 20 and passes, while 19 in all fails.
      int photoCount = Directory.GetFiles(InputPath, "*.png").Length + Directory.GetFiles(InputPath, "*.jpg").Length
        + Directory.GetFiles(InputPath, "*.jpeg").Length + Directory.GetFiles(InputPath, "*.heic").Length;

      if (photoCount < minPhotos)
      {
        var noSupportMessage = string.Format(Localization.LocalizeString("The folder you selected must contain at least {0} supported photos. Supported formats are HEIC, JPG, and PNG.", "Error message in ObjectCaptureFromPhotos when folder does not contain enough images.", 2274), minPhotos.ToString());
        if (mode == Rhino.Commands.RunMode.Interactive)
        {
          MessageBox.Show(RhinoEtoApp.MainWindow, noSupportMessage, EnglishName, MessageBoxType.Error);
        }
        else
          Rhino.RhinoApp.WriteLine(noSupportMessage);

        return Rhino.Commands.Result.Failure;
      }

      int detailsIndex = 0;
      // The list order gives the index kept in detailsIndex, which later picks the label that
      // becomes the -d argument.
      List<string> detailOptions = new List<string>(4)
      {
        Localization.LocalizeString("Preview", "Detail level value in ObjectCaptureFromPhotos list", 2275), Localization.LocalizeString("Reduced", "Detail level value in ObjectCaptureFromPhotos list", 2276), Localization.LocalizeString("Medium", "Detail level value in ObjectCaptureFromPhotos list", 2277), Localization.LocalizeString("Full", "Detail level value in ObjectCaptureFromPhotos list", 2278)
      };
      int detailPromptIndex = goption.AddOptionList(Localization.LocalizeString("DetailLevel", 2279), detailOptions, detailsIndex);

      // A false toggle shows the first label, so Unordered and, below, Normal are the defaults.
      var sampleOrderingToggle = new OptionToggle(false, Localization.LocalizeString("Unordered", 2280), Localization.LocalizeString("Sequential", 2281));
      int sampleOrderingIndex = goption.AddOptionToggle(Localization.LocalizeString("SampleOrdering", 2282), ref sampleOrderingToggle);

      var featureSensitivityToggle = new OptionToggle(false, Localization.LocalizeString("Normal", 2283), Localization.LocalizeString("High", 2284));
      int featureSensitivityIndex = goption.AddOptionToggle(Localization.LocalizeString("FeatureSensitivity", 2285), ref featureSensitivityToggle);

      GetResult res;
      // Each option click changes the option's state and prompts again; the toggles update in
      // place through their references, so only the list index is copied out here.
      while (true)
      {
        res = goption.Get();
        if (res == GetResult.Option)
        {
          if (goption.OptionIndex() == 0)
          {
            return Result.Failure;
          }
          if (goption.OptionIndex() == detailPromptIndex)
          {
            detailsIndex = goption.Option().CurrentListOptionIndex;
            continue;
          }
          if (goption.OptionIndex() == sampleOrderingIndex)
          {
            continue;
          }
          if (goption.OptionIndex() == featureSensitivityIndex)
          {
            continue;
          }
          continue;
        }
        break;
      }
      // The loop ends on any result other than Option, and only pressing Enter (Nothing) goes on;
      // Escape or any other input ends the command with Cancel.
      if (res != GetResult.Nothing)
      {
        return Result.Cancel;
      }

      if (!System.IO.File.Exists(ExePath))
      {
        RhinoApp.WriteLine("Error: Could not find Photogrammetry executable");
        return Result.Failure;
      }

      // Check the executable has permission to execute
      if (!IsFileExecutable())
      {
        // Permission is added only when the first check fails, and the second check below decides
        // whether the command can go on.
        AddExecutableAttribute();
      }

      if (!IsFileExecutable())
      {
        RhinoApp.WriteLine("Error: Photogrammetry executable permissions could not be changed");
        return Result.Failure;
      }

      // Re-setting Cancel keeps the dialog's default result when it is closed by any means other
      // than ReportProgress.
      ProgressForm = new PhotogrammetryProgressForm();
      ProgressForm.Result = Result.Cancel;

      // Process photos
      Detail = detailOptions[detailsIndex].ToLower();
      // Toggle values map to the tool's words: false gives unordered and normal, true gives
      // sequential and high.
      SampleOrdering = !sampleOrderingToggle.CurrentValue ? "unordered" : "sequential";
      FeatureSensitivity = !featureSensitivityToggle.CurrentValue ? "normal" : "high";

      // The input path is wrapped in quotes with backslashes and quotes escaped, e.g. /p/a"b
      // becomes "/p/a\"b". With English labels the result reads like "<input>" <output> -d medium
      // -o unordered -f normal.
      string args = "\"" + InputPath.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" " + OutputPath + " -d " + Detail + " -o " + SampleOrdering + " -f " + FeatureSensitivity;

      CancellationTokenSource tokenSource = new CancellationTokenSource();
      CancellationToken cancelToken = tokenSource.Token;

      // Progress<int> posts each report to the synchronization context it captured when it was
      // created here, so ReportProgress runs there rather than on the worker thread.
      Progress<int> progressIndicator = new Progress<int>(ReportProgress);

      // The tool runs on a thread-pool task so the modal dialog below can stay responsive, and any
      // exception from it is swallowed.
      Task.Run(() =>
      {
        try
        {
          RunPhotogrammetryProcess(ExePath, args, progressIndicator, cancelToken);
        }
        catch
        {
        }
      });

      // Blocks until ReportProgress or the Cancel button closes the dialog.
      var result = ProgressForm.ShowModal();
      if (result != Result.Success)
      {
        // A non-Success result signals the token, which makes RunPhotogrammetryProcess kill the
        // tool if it is still running.
        tokenSource.Cancel();
        return result;
      }

      // Make sure Rhino's temporary files are removed, otherwise Rhino will
      // not cleanly shutdown so as not to lose changes
      Rhino.RhinoApp.RunScript("ZEA", false);

      return Result.Success;
    }

    /// <summary>
    /// Takes the codes sent by RunPhotogrammetryProcess: 0 to 999 are progress in tenths of a
    /// percent, 1000 means the tool reported full progress, 1001 means ingestion finished, 1002
    /// means processing finished, and 2000 and 3000 are failures.
    /// </summary>
    private void ReportProgress(Int32 value)
    {
      // 0-999
      if (value < 1000)
      {
        ProgressForm.ProgressIndicator.Value = value;
        // Integer division gives whole percent, e.g. 456 shows 45% complete.
        int complete = value / 10;
        ProgressForm.ProcessingProgressLabel.Text = string.Format("{0}% complete", complete.ToString());
      }

      // 1000
      if (value == 1000)
      {
        // At full progress the bar switches to indeterminate, because the mesh still has to be
        // found and imported.
        ProgressForm.ProgressIndicator.Value = 1000;
        ProgressForm.ProgressIndicator.Indeterminate = true;
        ProgressForm.ProcessingLabel.Text = Localization.LocalizeString("Importing mesh...", "Label above progress bar in ObjectCaptureFromPhotos", 2286);
        ProgressForm.ProcessingProgressLabel.Text = Localization.LocalizeString("Please wait", 2287);
      }

      // 1001
      if (value == 1001)
      {
        // Only the upper label changes; the bar keeps whatever later progress values set.
        ProgressForm.ProcessingLabel.Text = Localization.LocalizeString("Processing photos...", "Label above progress bar in ObjectCaptureFromPhotos", 2288);
      }

      // 1002
      if (value == 1002)
      {
        // The tool may report completion before the mesh file is in the output folder.
        string[] modelFiles = Directory.GetFiles(OutputPath, "baked_mesh*.obj");
        string modelFileName = modelFiles.FirstOrDefault();

        // Deadline 30 seconds from now; after it passes, the dialog is closed with Failure.
        DateTime waitDeadline = DateTime.Now.Add(TimeSpan.FromSeconds(30));
        while (modelFileName == null)
        {
          if (DateTime.Now > waitDeadline)
          {
            ProgressForm.Close(Result.Failure);
            return;
          }

          Thread.Sleep(100);
          modelFileName = Directory.GetFiles(OutputPath, "baked_mesh*.obj").FirstOrDefault();
        }

        // Directory.GetFiles returns full paths, so combining with OutputPath leaves the found
        // path as it is.
        string filePath = Path.Combine(OutputPath, modelFileName);

        // The OBJ is imported into the active document without prompts, with geometry scaling
        // enabled.
        FileReadOptions readOptions = new FileReadOptions
        {
          ImportMode = true,
          BatchMode = true,
          UseScaleGeometry = true,
          ScaleGeometry = true
        };
        FileObjReadOptions options = new FileObjReadOptions(readOptions);
        // Maps the file's Y axis to Rhino's Z axis, so the up direction written by the tool
        // becomes Z-up in Rhino.
        options.MapYtoZ = true;
        var read = FileObj.Read(filePath, RhinoDoc.ActiveDoc, options);
        // Closing with Success unblocks ShowModal in RunCommand, which then finishes the command.
        ProgressForm.Close(Result.Success);
      }

      // 2000
      if (value == 2000)
      {
        // Closing with Failure makes RunCommand signal cancellation and return Failure.
        ProgressForm.Close(Result.Failure);
        string message = Localization.LocalizeString("Camera alignment failed. Ensure that there is sufficient overlap between the images.", "Message in ObjectCaptureFromPhotos when camera alignment is wrong", 2289);
        RhinoApp.WriteLine(message);
      }

      // 3000
      if (value == 3000)
      {
        ProgressForm.Close(Result.Failure);
        string message = Localization.LocalizeString("Processing was cancelled", "Error message in ObjectCaptureFromPhotos", 2290);
        RhinoApp.WriteLine(message);
      }
    }

    /// <summary>
    /// Starts the executable with redirected output, turns each output line into progress codes,
    /// and waits until the process exits or the token is cancelled. It returns the exit code, or 0
    /// if anything throws.
    /// </summary>
    private static int RunPhotogrammetryProcess(string exePath, string args,
      IProgress<int> progress, CancellationToken cancelToken)
    {
      int exitCode = 0;

      try
      {
        using (Process process = new Process())
        {
          process.StartInfo.FileName = exePath;
          process.StartInfo.Arguments = args;
          process.StartInfo.UseShellExecute = false;
          process.StartInfo.CreateNoWindow = true;
          process.StartInfo.RedirectStandardOutput = true;
          process.EnableRaisingEvents = true;

          // Runs for each line of standard output. Lines are echoed to the console and checked for
          // marker texts, and any exception is swallowed so a malformed line cannot stop reading.
          process.OutputDataReceived += new DataReceivedEventHandler(
            (sender, e) =>
            {
              try
              {
                if (e.Data != null)
                {
                  string data = e.Data;
                  Console.WriteLine(data);

                  // Update progress
                  if (data.StartsWith("Progress"))
                  {
                    // Takes the text after the second '=', e.g. a line like Progress = x = 0.4567
                    // gives 0.4567. A line with fewer than two '=' throws and is ignored by the
                    // catch below.
                    string value = data.Split('=')[2].Trim();
                        if (float.TryParse(value, out float progressValue))
                        {
                          // Scales the fraction to the dialog's 0 to 1000 range, truncating, e.g.
                          // 0.4567 becomes 456.
                          int intValue = (int)(progressValue * 1000);
                          progress.Report(intValue);
                        }
                  }

                  // Data ingestion complete
                  if (data.Contains("Data ingestion is complete"))
                  {
                    // Codes above 1000 are kept clear of the 0 to 1000 progress range so
                    // ReportProgress can tell them apart.
                    progress.Report(1001);
                  }

                  // Processing complete
                  if (data.Contains("Processing is complete!"))
                  {
                    progress.Report(1002);
                  }

                  // Error: Camera alignment failed
                  if (data.Contains("Camera alignment failed"))
                  {
                    progress.Report(2000);
                  }

                  // Error: Processing cancelled
                  if (data.Contains("Processing was cancelled"))
                  {
                    progress.Report(3000);
                  }
                }
              }
              catch
              {
              }
            });

          if (!process.Start())
            throw new InvalidOperationException("Could not start Photogrammetry process");

          // Output events only start arriving after this call, which must come after Start.
          process.BeginOutputReadLine();

          // With the token from RunCommand this branch is taken; the loop checks for exit or
          // cancellation continuously, without sleeping.
          if (cancelToken.CanBeCanceled || progress != null)
          {
            // wait for process to exit or Cancel
            while (!process.HasExited)
            {
              if (cancelToken.IsCancellationRequested)
              {
                try
                {
                  // Killing the process ends the tool when the dialog was cancelled; errors, such
                  // as the process having just exited, are ignored.
                  process.Kill();
                }
                catch (Exception)
                {
                  // ignore any exceptions here
                }
                break;
              }
            }
          }
          else
          {
            // Just wait simply
            process.WaitForExit();
            process.CancelOutputRead();
          }

          process.CancelOutputRead();
          // When the loop broke on cancellation the process may not have exited yet, in which case
          // reading ExitCode throws and the catch returns 0.
          exitCode = process.ExitCode;
        }

        return exitCode;
      }
      catch
      {
        return exitCode;
      }
    }
  }
}
