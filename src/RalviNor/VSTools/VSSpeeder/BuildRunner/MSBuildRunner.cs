/*
 * Runs MSBuild as an outside process on a build file and streams its file log back into the IDE
 * while the build runs. Start creates a temporary log file, writes the command line to the output
 * pane and queues StartBuildProcess on the thread pool. That thread launches MSBuild, then Monitor
 * keeps reading new log text and gives each chunk to a LogParser, and the messages, tasks and
 * progress that come out are posted to the UI thread through AsyncController. Once the process has
 * exited and the log is read to its end, BuildFinished runs on the UI thread with whether any
 * chunk held an error. KillBuild may be called from another thread to end the process early.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using VSSpeeder;
using VSSpeeder.Build;
using Process = System.Diagnostics.Process;
using Thread = System.Threading.Thread;

namespace RalviNor.VSTools.VSSpeeder.BuildRunner
{
    public class MSBuildRunner
    {
        /// <summary>
        /// Static, so every runner uses the same executable path; it points at the .NET Framework
        /// 4.0 MSBuild.
        /// </summary>
        public static string MsBuild = @"c:\Windows\Microsoft.NET\Framework\v4.0.30319\MSBuild.exe";

        private Process _buildProcess;
        private LogParser _parser;
        public string BuildFullFileName { get; set; }
        private string BuildFileLocation {get { return Path.GetDirectoryName(BuildFullFileName); }}
        /// <summary>
        /// MSBuild is given only this file name, and the working directory is set to
        /// BuildFileLocation, so the name resolves against that directory.
        /// </summary>
        private string BuildFileName { get { return Path.GetFileName(BuildFullFileName); } }
        public OutputWindowPane BuildWindow { get; set; }


        // MS build data
        public string SolutionConfiguration { get; set; }
        public SolutionEventsListener SolutionEventsListener { get; set; }
        public bool ParallelBuilds { get; set; }

        /// <summary>
        /// Start replaces this with a new temporary file for each build.
        /// </summary>
        public string LogFile { get; set; }

        /// <summary>
        /// Volatile because Start sets it on the caller's thread and StartBuildProcess clears it on
        /// a pool thread.
        /// </summary>
        private volatile bool _building;

        public bool Building
        {
            get { return _building; }
        }

        public MSBuildRunner(string buildFullFileName, OutputWindowPane buildWindow, SolutionEventsListener solutionEventsListener)
        {
            BuildFullFileName = buildFullFileName;
            BuildWindow = buildWindow;
            SolutionEventsListener = solutionEventsListener;
            ParallelBuilds = true;
        }

        public void Start()
        {
            // Set before the work is queued, so Building reads true even before MSBuild has
            // started.
            _building = true;
            // GetTempFileName creates the empty file, so Monitor can open it with FileMode.Open
            // even before MSBuild writes anything.
            this.LogFile = Path.GetTempFileName();
            BuildWindow.OutputString("Build log file: \r\n");
            // The "path(1,1):" shape is the file(line,col) form the output pane recognizes for
            // navigation.
            BuildWindow.OutputString(this.LogFile + "(1,1): msbuild " + BuildArguments() + "\r\n");
            Trace.WriteLine("Starting build with logfile: " + this.LogFile);
            ThreadPool.QueueUserWorkItem(StartBuildProcess);
        }

        private void StartBuildProcess(object state)
        {
            try
            {
                _buildProcess = Process.Start(GetProcessStartInfo());
                Thread.Sleep(100);
                Monitor();
            } catch(Exception ex)
            {
                // A missing MSBuild or an unreadable log ends the build as failed, in the pane,
                // instead of escaping the pool thread.
                AsyncController.Instance.ExecuteOnUiThread((value) =>
                                                               {
                                                                   BuildWindow.OutputString(ex.Message + "\r\n");
                                                                   SolutionEventsListener.BuildFinished(true);
                                                               }, null);
            } finally
            {
                // Runs on success and on failure, so Building always drops back to false; the null
                // check covers Process.Start throwing before anything was assigned.
                _buildProcess?.Dispose();
                _building = false;
            }
        }

        private void Monitor()
        {
            bool hasErrors = false;
            _parser = new LogParser();
            // FileShare.Write lets MSBuild keep appending to the log while this reader holds it
            // open.
            using (var reader = new StreamReader(new FileStream(this.LogFile, FileMode.Open, FileAccess.Read, FileShare.Write)))
            {
                while (true)
                {
                    // Returns only what was written since the last read, or an empty string when
                    // nothing new has arrived.
                    var text = reader.ReadToEnd();

                    // The call is placed before the || so that every chunk is parsed and delivered
                    // even after an error was found; hasErrors stays true once set.
                    hasErrors = ProcessOutputAndDeliver(text) || hasErrors;

                    // Both conditions are needed: text written just before the process exited is
                    // still read on a later pass, because EndOfStream is false until it has been
                    // consumed.
                    if (_buildProcess.HasExited && reader.EndOfStream)
                    {
                        break;
                    }
                    Thread.Sleep(50);
                }
            }

            Trace.WriteLine("Build finished ...");

            AsyncController.Instance.ExecuteOnUiThread((value) =>
                                                           {
                                                               SolutionEventsListener.BuildFinished(hasErrors);
                                                           }, null);
        }


        /// <summary>
        /// Returns true when this chunk contained any error task; warnings alone do not fail the build.
        /// </summary>
        private bool ProcessOutputAndDeliver(string text)
        {
            Trace.WriteLine("Parsing file ...");
            // Parsing stays on the pool thread; only the results are handed to the UI thread,
            // passed as the state argument.
            var output = _parser.ProcessOutput(text);

            Trace.WriteLine("Delivering UI Updates ...");
            AsyncController.Instance.ExecuteOnUiThread((value) =>
                                                           {
                                                               var outputResult = value as OutputResult;
                                                               foreach (var message in outputResult.Messages)
                                                               {
                                                                   BuildWindow.OutputString(message + "\r\n");
                                                               }
                                                               SolutionEventsListener.ErrorProvider.AddErrors(outputResult.Tasks);
                                                               SolutionEventsListener.ReportProgress(outputResult.ProcessedProjects);
                                                           }, output);

            // Checked here on the pool thread, right after the UI update is posted.
            return output.Tasks.Exists(task => task.TaskErrorCategory == TaskErrorCategory.Error);
        }

        private ProcessStartInfo GetProcessStartInfo()
        {
            var info = new ProcessStartInfo(MsBuild);
            info.Arguments = BuildArguments();
            info.WorkingDirectory = BuildFileLocation;
            info.CreateNoWindow = true;
            // UseShellExecute must be false for the streams to be redirected; with /noconlog the
            // build output goes to the log file instead.
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            return info;
        }

        /// <summary>
        /// With ParallelBuilds on, BuildFileName "My.sln", SolutionConfiguration "Debug" and
        /// LogFile "C:\T\a.tmp", this gives: /m "My.sln"  /v:q  /property:Configuration="Debug"
        /// /fileLoggerParameters:LogFile="C:\T\a.tmp";Verbosity=minimal;Append; /noconlog
        /// </summary>
        private string BuildArguments()
        {
            var builder = new StringBuilder();
            if (ParallelBuilds)
            {
                builder.Append("/m ");   
            }
            // Quotes are removed so that a quote in the name cannot close the quoted argument
            // early; a null name becomes "".
            builder.Append("\"" + (BuildFileName ?? string.Empty).Replace("\"", string.Empty) + "\"");
            builder.Append(" ");
            builder.Append(" /v:q ");
            builder.AppendFormat(" /property:Configuration=\"{0}\" ", (SolutionConfiguration ?? string.Empty).Replace("\"", string.Empty));
            // Append makes the logger add to the empty file Start created instead of starting a
            // new one.
            builder.AppendFormat("/fileLoggerParameters:LogFile=\"{0}\";Verbosity=minimal;Append; /noconlog", LogFile);
            return builder.ToString();
        }

        internal void KillBuild()
        {
            try
            {
                Trace.WriteLine("Killing the build ...");
                // Once the process is killed, Monitor sees HasExited, reads what is left and
                // reports the build as usual.
                if (_buildProcess != null && !_buildProcess.HasExited)
                {
                    BuildWindow.OutputString("\r\n\r\nCancel build ...\r\n\r\n");
                    _buildProcess.Kill();
                }
            } catch(Exception ex)
            {
                BuildWindow.OutputString(ex.Message);
            }
        }
    }
}
