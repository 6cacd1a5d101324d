/*
 * Takes over solution builds. With ForceParallelBuilds on, UpdateSolution_Begin saves all files,
 * cancels the IDE's own build and starts an MSBuildRunner on the solution, whose progress and
 * completion arrive through ReportProgress and BuildFinished. Before-execute hooks on Debug.Start
 * and Debug.StartWithoutDebugging remember the command that started the build. BuildFinished later
 * re-executes that command on the UI thread with _rerunningCommand set, so the build it triggers
 * goes through, and the captured output is written back in UpdateSolution_Done. Clean Solution
 * sets a one-shot flag that leaves the IDE operation alone. Builds are also timed, later projects
 * are cancelled after a failure, and a per-project summary pane is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RalviNor.VSTools.VSSpeeder.BuildRunner;
using EnvDTE;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.Shell.Interop;
using VSSpeeder.Build;
using VSSpeeder.Properties;
using VSSpeeder.Utils;
using ThreadPool = System.Threading.ThreadPool;

namespace VSSpeeder
{
    public class SolutionEventsListener : IVsUpdateSolutionEvents2, IVsUpdateSolutionEvents, IVsSolutionEvents
    {
        public ErrorProvider ErrorProvider { get; private set; }

        private Stopwatch _buildStopWatch;
        public Connect _connect;
        private OutputWindow _outputWindow;
        private OutputWindowPane _buildWindow;
        private OutputWindowPane _reducedBuildWindow;
        /// <summary>
        /// Set by the first failed project and read in UpdateProjectCfg_Begin to cancel each later
        /// project; UpdateSolution_StartUpdate clears it.
        /// </summary>
        private bool _forceStopBuildOperation;
        private MSBuildRunner _runner;
        /// <summary>
        /// DTE raises command events only while the CommandEvents object is still referenced, so
        /// the list holds on to them.
        /// </summary>
        private List<CommandEvents> _reroutedCommands;
        private CommandBarButton _buildCancelCommand;
        /// <summary>
        /// Set by the start-command hooks and cleared after the rerun; null means no rerun follows
        /// the build.
        /// </summary>
        private string _commandToRerun;
        /// <summary>
        /// True only while RerunLastCommandOnUiThread executes the command, so UpdateSolution_Begin
        /// lets the build it starts pass untouched.
        /// </summary>
        private bool _rerunningCommand;
        /// <summary>
        /// Build-pane text captured in BuildFinished and appended in UpdateSolution_Done;
        /// UpdateSolution_Begin discards it for any build that is not a rerun.
        /// </summary>
        private string _rerunOperationBuildOutput;
        private int _totalProjects;
        /// <summary>
        /// One-shot: the next UpdateSolution_Begin lets the IDE run its own operation and then
        /// resets the flag.
        /// </summary>
        private bool _allowDefaultOperation;

        public SolutionEventsListener(Connect connect)
        {
            _connect = connect;
            ErrorProvider = new ErrorProvider(this);
            _outputWindow = _connect.ApplicationObject.ToolWindows.OutputWindow;
            _buildWindow = _outputWindow.OutputWindowPanes.Item("Build");
            // A separate pane that SimplifyBuildOutput clears and rewrites after each build.
            _reducedBuildWindow = _outputWindow.OutputWindowPanes.Add("Simplified Build");
            _reroutedCommands = new List<CommandEvents>
            {
                RerouteCommand("Debug.Start", DebugStart_BeforeExecute),
                RerouteCommand("Debug.StartWithoutDebugging", StartWithoutDebugging_BeforeExecute),
                RerouteCommand("Build.CleanSolution", CleanSolution_BeforeExecute)
            };
        }

        private CommandEvents RerouteCommand(string commandName, _dispCommandEvents_BeforeExecuteEventHandler handler)
        {
            var command = _connect.ApplicationObject.Commands.Item(commandName, -1);
            var commandEvents = _connect.ApplicationObject.Events.CommandEvents[command.Guid, command.ID];
            commandEvents.BeforeExecute += handler;
            return commandEvents;
        }

        private void DebugStart_BeforeExecute(string Guid, int ID, object CustomIn, object CustomOut, ref bool CancelDefault)
        {
            // CancelDefault is left alone, so the IDE still starts its build, which
            // UpdateSolution_Begin then replaces.
            _commandToRerun = "Debug.Start";
        }

        private void StartWithoutDebugging_BeforeExecute(string Guid, int ID, object CustomIn, object CustomOut, ref bool CancelDefault)
        {
            _commandToRerun = "Debug.StartWithoutDebugging";
        }

        private void CleanSolution_BeforeExecute(string Guid, int ID, object CustomIn, object CustomOut, ref bool CancelDefault)
        {
            _allowDefaultOperation = true;
        }

        public bool Building { get; private set; }

        /// <summary>
        /// Building is cleared even when no runner exists.
        /// </summary>
        public void KillBuild()
        {
            if (_runner != null)
                _runner.KillBuild();

            Building = false;
        }

        public int TotalNumberOfProjects
        {
            get
            {
                IVsSolution2 solution = _connect.VSServiceProvider.GetService(typeof(SVsSolution)) as IVsSolution2;
                if (solution != null)
                {
                    object prop;
                    solution.GetProperty((int) __VSPROPID.VSPROPID_ProjectCount, out prop);
                    // The project count comes back boxed as an int; when the service is missing
                    // the result is 0, which turns ReportProgress off.
                    return (int) prop;
                }

                return 0;
            }
        }

        #region Implementation of IVSUpdateSolutionEvents

        public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
        {
            return 0;
        }

        public int UpdateProjectCfg_Begin(IVsHierarchy pHierProj, IVsCfg pCfgProj, IVsCfg pCfgSln, uint dwAction, ref int pfCancel)
        {
            // Cancels every project that starts after a failure has set the stop flag.
            if (_forceStopBuildOperation)
                pfCancel = 1;

            return 0;
        }

        public int UpdateProjectCfg_Done(IVsHierarchy pHierProj, IVsCfg pCfgProj, IVsCfg pCfgSln, uint dwAction, int fSuccess, int fCancel)
        {
            // fSuccess of 0 marks a failed project; the flag test means the message is written
            // only once per build.
            if (fSuccess == 0 && Settings.Default.StopBuildOnFirstFailure && !_forceStopBuildOperation)
            {
                _forceStopBuildOperation = true;
                _buildWindow.OutputString("Project failed to build. Stopping the build process ...\r\n");
            }
            return 0;
        }

        public int UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            // The rerun command's own build goes to the IDE, and the captured output is kept for
            // UpdateSolution_Done.
            if (_rerunningCommand)
            {
                return 0;
            }

            _rerunOperationBuildOutput = null;

            if (_allowDefaultOperation)
            {
                _allowDefaultOperation = false;
                ErrorProvider.Clear();
                return 0;
            }

            // A new build request while the runner is busy is cancelled with a message.
            if (_runner != null && _runner.Building)
            {
                pfCancelUpdate = 1;
                _buildWindow.OutputString("Already building. Please stop the current build before starting a new build ...\r\n");
                return 0;
            }

            ErrorProvider.Clear();
            if (Settings.Default.ForceParallelBuilds)
            {
                // The external build reads files from disk, so unsaved editor changes are written
                // first.
                _connect.ApplicationObject.DTE.ExecuteCommand("File.SaveAll", string.Empty);

                Building = true;
                // Lets the cancel button pick up the new Building state.
                _connect.CancelParallelBuilds.Refresh();
                // Cancels the IDE's own build; the runner, given this listener, builds the
                // solution instead.
                pfCancelUpdate = 1;
                _buildWindow.Clear();
                _buildWindow.OutputString("Starting parallel build ...\r\n");
                _buildStopWatch = new Stopwatch();
                _buildStopWatch.Start();

                var solutionFileName = _connect.ApplicationObject.Solution.FileName;
                _totalProjects = TotalNumberOfProjects;
                // The status bar starts at 1 of 10 until ReportProgress supplies real counts.
                _connect.ApplicationObject.StatusBar.Progress(true, "Parallel build ...", 1, 10);
                var activeConfiguration = _connect.ApplicationObject.DTE.Solution.SolutionBuild.ActiveConfiguration;
                _runner = new MSBuildRunner(solutionFileName, _buildWindow,this);
                // Always true here, since this branch runs only when the setting is on.
                _runner.ParallelBuilds = Settings.Default.ForceParallelBuilds;
                _runner.SolutionConfiguration = activeConfiguration.Name;
                _runner.Start();
            }

            return 0;
        }

        public int UpdateSolution_Done(
            int fSucceeded, 
            int fModified, 
            int fCancelCommand)
        {
            
            CalculateAndDisplayBuildTime();
            // Output saved by BuildFinished survives the rerun's UpdateSolution_Begin, so it is
            // appended once that build ends.
            if (_rerunOperationBuildOutput != null)
            {
                _buildWindow.OutputString(_rerunOperationBuildOutput);
                _rerunOperationBuildOutput = null;
            }

            return 0;
        }

        public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
        {
            // Each IDE-driven update starts with the stop flag cleared and a fresh stopwatch.
            _forceStopBuildOperation = false;
            _buildStopWatch = new Stopwatch();
            _buildStopWatch.Start();
            return 0;
        }

        #endregion

        #region Implementation of IVsSolutionEvents

        public int OnAfterCloseSolution(object pUnkReserved)
        {
            ErrorProvider.Clear();
            return 0;
        }

        public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            return 0;
        }

        public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            return 0;
        }

        public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            StopDesigners();
            ErrorProvider.Clear();
            return 0;
        }

        public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            return 0;
        }

        public int OnBeforeCloseSolution(object pUnkReserved)
        {
            return 0;
        }

        public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            return 0;
        }

        public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return 0;
        }

        public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return 0;
        }

        public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            return 0;
        }

        #endregion

        private void StopDesigners()
        {
            // Turns off the Windows Forms designer's AutoToolboxPopulate option; nothing here
            // turns it back on.
            if (Settings.Default.StopDesignersFromMonitoringTheBuild)
                _connect.ApplicationObject.DTE.Properties["WindowsFormsDesigner", "General"].Item("AutoToolboxPopulate").Value = false;
        }


        #region Implementation of IVsUpdateSolutionEvents2

        public int UpdateSolution_Cancel()
        {
            CalculateAndDisplayBuildTime();
            return 0;
        }
        #endregion



        private void CalculateAndDisplayBuildTime()
        {
            _buildStopWatch.Stop();
            _buildWindow.OutputString(CalculateBuildTime() + "\r\n");
            SimplifyBuildOutput();
        }

        private string CalculateBuildTime()
        {
            if (_buildStopWatch != null)
            {
                // Dividing by 1000M keeps the milliseconds: 12345 ms gives "Build time:12.345s"
                // and 1234567 ms gives "Build time:1,234.567s".
                return "Build time:" + (_buildStopWatch.ElapsedMilliseconds / 1000M).ToString("###,##0.000") + "s";
            }

            return string.Empty;
        }

        private void SimplifyBuildOutput()
        {
            if (Settings.Default.SimplifyBuildOuput)
            {
                // The whole Build pane is read by selecting all of its text.
                TextDocument buildDocument = _buildWindow.TextDocument;
                TextSelection buildSelection = buildDocument.Selection;
                buildSelection.SelectAll();

                string buildText = buildSelection.Text;
                // Splitting on '\r' leaves a leading '\n' on each later line, which Trim removes.
                var originalLines = buildText.Split(new char[] {'\r'});
                var newLines = new List<string>();
                var currentProjectErrors = new List<string>();

                var buildStopped = false;
                var currentProject = string.Empty;
                var currentProjectStatus = string.Empty;
                var currentProjectOutputFile = string.Empty;
                foreach (var buildLine in originalLines)
                {
                    string trimLine = buildLine.Trim();

                    // Only errors with a location, containing "): error ", are collected; warnings
                    // are dropped. Each error is listed under the project that is current when the
                    // next header arrives.
                    if (trimLine.Contains("): error "))
                    {
                        currentProjectErrors.Add(trimLine);
                    }
                    else
                    {
                        if (trimLine.StartsWith("Project failed to build. Stopping the build process"))
                        {
                            buildStopped = true;
                        }

                        // A project header closes the previous project's entry and starts a new
                        // one.
                        if (trimLine.StartsWith("------ Build started: Project: ") || trimLine.StartsWith("------ Rebuild All started: "))
                        {
                            // Display errors for the previous project
                            if (!string.IsNullOrEmpty(currentProject))
                            {
                                // buildStopped is never reset, so every project summarised after
                                // the stop message is marked stopped.
                                if (buildStopped)
                                {
                                    currentProjectStatus = "- Build Stopped";
                                }
                                DumpProjectDetails(newLines, currentProjectErrors, currentProject + " " + currentProjectStatus + " -> " + currentProjectOutputFile);
                            }

                            // From "------ Build started: Project: App, Configuration: Debug Any
                            // CPU ------" this takes "App".
                            currentProject = trimLine.After("Project: ").UpTo(",");
                            currentProjectOutputFile = string.Empty;
                            currentProjectStatus = string.Empty;
                        }

                        if (trimLine.StartsWith("Compile complete -- "))
                        {
                            currentProjectStatus = trimLine.After("Compile complete -- ");
                        }

                        // A line such as "App -> C:\out\App.dll" supplies the output path for the
                        // summary.
                        if (!string.IsNullOrEmpty(currentProject) && trimLine.Contains(currentProject + " -> "))
                        {
                            currentProjectOutputFile = trimLine.After(" -> ");
                        }
                    }
                }

                // Display errors for the last project
                DumpProjectDetails(newLines, currentProjectErrors, currentProject + " " + currentProjectStatus + " -> " + currentProjectOutputFile);

                // The last project's entry is added even when no header was seen, giving a bare
                // ">>>   -> " line.
                _reducedBuildWindow.Clear();
                foreach (var newLine in newLines)
                {
                    _reducedBuildWindow.OutputString(newLine + "\r\n");
                }
            }
        }

        private static void DumpProjectDetails(List<string> newLines, List<string> currentProjectErrors, string projectSummary)
        {
            // Each entry is ">>> name status -> output", then its errors, then a blank line.
            newLines.Add(">>> " + projectSummary);
            foreach (var currentProjectError in currentProjectErrors)
            {
                newLines.Add(currentProjectError);
            }

            newLines.Add("");
            // Clearing the shared list lets the next project start with no errors.
            currentProjectErrors.Clear();
        }

        public void BuildFinished(bool hasErrors)
        {
            Building = false;
            _connect.ApplicationObject.StatusBar.Progress(true, "Build complete ...", 10, 10);
            _buildStopWatch.Stop();
            _buildWindow.OutputString("Build finished. " + CalculateBuildTime());
            _connect.ApplicationObject.StatusBar.Progress(false, "Build complete ...", 10, 10);
            Trace.WriteLine("Build finished, progress bar updated ...");

            // The start command is run again only when one triggered this build, now that the
            // parallel build is done.
            if (_commandToRerun != null)
            {
                TextDocument buildDocument = _buildWindow.TextDocument;
                TextSelection buildSelection = buildDocument.Selection;
                buildSelection.SelectAll();

                // Copies the pane text so it can be written back after the rerun's own build.
                _rerunOperationBuildOutput = buildSelection.Text;
                _rerunOperationBuildOutput = _rerunOperationBuildOutput + "\r\nBuild finished. " + CalculateBuildTime();

                Trace.WriteLine("Queuing re-execution of: " + _commandToRerun);
                // Queued to the thread pool, so BuildFinished returns before the command runs; the
                // pool thread then blocks in Invoke until the UI thread has run it.
                ThreadPool.QueueUserWorkItem(RerunLastCommand);
            }
        }

        private void RerunLastCommand(object state)
        {
            AsyncController.Instance.ExecuteOnUiThread((value) => RerunLastCommandOnUiThread());
        }

        private void RerunLastCommandOnUiThread()
        {
            try
            {
                Trace.WriteLine("Re-executing: " + _commandToRerun);

                // The finally block clears the flag and the command name even when ExecuteCommand
                // throws, so later builds are intercepted again.
                _rerunningCommand = true;
                try
                {
                    _connect.ApplicationObject.DTE.ExecuteCommand(_commandToRerun, string.Empty);
                }
                finally
                {
                    _rerunningCommand = false;
                    _commandToRerun = null;
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Exception wile re-running command: " + exception.Message);
            }
        }

        internal void ReportProgress(int processedProjects)
        {
            // Skips the update when either count is zero, as happens when the project count could
            // not be read.
            if (processedProjects == 0 || _totalProjects == 0)
                return;
            _connect.ApplicationObject.StatusBar.Progress(true, "Parallel build ...", processedProjects, _totalProjects);
        }
    }
}
