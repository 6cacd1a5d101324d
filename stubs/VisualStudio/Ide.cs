// Part of the IDE stand-in (not Visual Studio): one UI thread with a real main window, the add-in
// loaded from its registration file, the IDE's commands and its own build.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using Thread = System.Threading.Thread;

namespace VisualStudio
{
    public class Ide
    {
        /// <summary>The script that stands in for MSBuild.exe, beside this program.</summary>
        public static readonly string MSBuild = Path.Combine(Path.GetDirectoryName(typeof(Ide).Assembly.Location), "msbuild");

        public Form MainForm { get; private set; }
        public SolutionFile Solution { get; private set; }
        public OutputWindowArea Output { get; private set; }
        public StatusBarArea StatusBar { get; private set; }
        public EventSet Events { get; private set; }
        public Bar CommandBars { get; private set; }
        public Application Application { get; private set; }
        public Document ActiveDocument { get; set; }
        public Dictionary<string, Option> Options { get; private set; }
        public TextWriter Log { get; set; }

        private readonly Dictionary<string, AddInEntry> _addIns = new Dictionary<string, AddInEntry>();
        private string _addInDirectory;
        private volatile bool _building;
        private int _nextError;
        private bool _midLine;

        private Ide(string solutionPath, TextWriter log)
        {
            Log = log;
            Solution = new SolutionFile(solutionPath);
            Output = new OutputWindowArea(this);
            Output.OutputWindowPanes.Add("Build");
            Output.OutputWindowPanes.Add("Debug");
            StatusBar = new StatusBarArea { Ide = this };
            Events = new EventSet();
            // Only a menu bar with Build and Tools menus and a Debug toolbar exist, far fewer bars
            // than the IDE has.
            CommandBars = new Bar { Ide = this, Name = "CommandBars" };
            var menuBar = new Bar { Ide = this, Name = "MenuBar" };
            menuBar.Popups.Add(new Bar { Ide = this, Name = "Build" });
            menuBar.Popups.Add(new Bar { Ide = this, Name = "Tools" });
            CommandBars.Popups.Add(menuBar);
            CommandBars.Popups.Add(new Bar { Ide = this, Name = "Debug" });
            Options = new Dictionary<string, Option>();
            // This is the only option, so reading any other throws ArgumentException, where the
            // IDE has many.
            const string toolbox = "WindowsFormsDesigner/General/AutoToolboxPopulate";
            Options[toolbox] = new Option(this, toolbox, true);
            Application = new Application(this);
            ErrorListProvider.Shown.CollectionChanged += (s, e) =>
            {
                foreach (ErrorListProvider provider in e.NewItems ?? new ErrorListProvider[0])
                    provider.Tasks.CollectionChanged += TasksChanged;
            };
        }

        /// <summary>
        /// Starts the UI thread, loads the add-ins registered in addInDirectory and opens the
        /// solution (none where solutionPath is null).
        /// </summary>
        public static Ide Start(string solutionPath, string addInDirectory, TextWriter log)
        {
            var ide = new Ide(solutionPath, log);
            Exception failure = null;
            var ready = new ManualResetEvent(false);
            var uiThread = new Thread(() =>
            {
                try
                {
                    ide.MainForm = new Form { Text = "Stand-in IDE" };
                    var handle = ide.MainForm.Handle;
                    ide.Load(addInDirectory);
                }
                catch (Exception e)
                {
                    failure = e;
                }
                ready.Set();
                if (failure == null)
                    System.Windows.Forms.Application.Run();
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            ready.WaitOne();
            if (failure != null)
                throw new InvalidOperationException("The IDE did not start", failure);
            return ide;
        }

        private void Load(string addInDirectory)
        {
            ServiceProvider.GlobalProvider = new ServiceProvider(Dispatch.As<IOleServiceProvider>(Application));
            _addInDirectory = addInDirectory;
            LoadAddIns();
            if (Solution.FullName == "")
                return;
            Echo("Opened solution " + Solution.FullName);
            foreach (var sink in Solution.SolutionSinks.ToList())
                sink.OnAfterOpenSolution(null, 0);
        }

        /// <summary>
        /// Connects a new instance of each registered add-in; an add-in keeps its one AddIn
        /// object, whose Object becomes the new instance.
        /// </summary>
        private void LoadAddIns()
        {
            foreach (var registration in Directory.GetFiles(_addInDirectory, "*.AddIn"))
            {
                var addIn = XDocument.Load(registration).Descendants().Where(e => e.Name.LocalName == "Addin").First();
                Func<string, string> value = name => addIn.Elements().First(e => e.Name.LocalName == name).Value.Trim();
                var assembly = Assembly.LoadFrom(Path.Combine(_addInDirectory, value("Assembly")));
                var runner = assembly.GetTypes().FirstOrDefault(t => t.Name == "MSBuildRunner");
                runner?.GetField("MsBuild")?.SetValue(null, MSBuild);
                var progId = value("FullClassName");
                AddInEntry entry;
                if (!_addIns.TryGetValue(progId, out entry))
                    _addIns[progId] = entry = new AddInEntry { ProgID = progId };
                var instance = (IDTExtensibility2)assembly.CreateInstance(progId);
                entry.Object = instance;
                Array custom = new object[0];
                // Every load, at start or from Tools.AddinManager, connects with
                // ext_cm_AfterStartup and still calls OnStartupComplete, which the IDE calls only
                // for add-ins loaded at its own startup.
                instance.OnConnection(Dispatch.As<DTE2>(Application), ext_ConnectMode.ext_cm_AfterStartup, Dispatch.As<AddIn>(entry), ref custom);
                instance.OnStartupComplete(ref custom);
                Echo("Loaded add-in " + entry.ProgID);
            }
        }

        private void UnloadAddIns(ext_DisconnectMode mode)
        {
            Array custom = new object[0];
            foreach (var instance in _addIns.Values.Select(entry => (IDTExtensibility2)entry.Object))
            {
                if (mode == ext_DisconnectMode.ext_dm_HostShutdown)
                    instance.OnBeginShutdown(ref custom);
                instance.OnDisconnection(mode, ref custom);
            }
        }

        public void OnUi(Action action)
        {
            MainForm.Invoke(action);
        }

        /// <summary>Runs a command as the Command Window does.</summary>
        public void Run(string command)
        {
            OnUi(() => ExecuteCommand(command));
        }

        /// <summary>Waits until no build has run for a second.</summary>
        public void WaitUntilIdle()
        {
            for (var quiet = 0; quiet < 10; quiet = _building || StatusBar.InProgress ? 0 : quiet + 1)
                Thread.Sleep(100);
        }

        public void Exit()
        {
            OnUi(() =>
            {
                UnloadAddIns(ext_DisconnectMode.ext_dm_HostShutdown);
                System.Windows.Forms.Application.ExitThread();
            });
        }

        public void Echo(string line)
        {
            Echo(line + "\n", false);
        }

        /// <summary>
        /// Writes text as it comes: with continued set it goes on the line that the last call
        /// left open, else it starts on a line of its own.
        /// </summary>
        public void Echo(string text, bool continued)
        {
            lock (Log)
            {
                if (_midLine && !continued)
                    Log.WriteLine();
                Log.Write(text);
                _midLine = !text.EndsWith("\n");
                Log.Flush();
            }
        }

        public Pane Pane(string name)
        {
            return Output.OutputWindowPanes.Item(name);
        }

        public List<ErrorTask> ErrorList
        {
            get { return ErrorListProvider.Shown.SelectMany(p => p.Tasks).ToList(); }
        }

        private void TasksChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (ErrorTask task in e.NewItems ?? new ErrorTask[0])
                Echo("[Error List] " + Describe(task));
        }

        private static string Describe(ErrorTask task)
        {
            var project = Dispatch.Unwrap(task.HierarchyItem) as ProjectEntry;
            return task.ErrorCategory + " " + task.Document + "(" + task.Line + "," + task.Column + "): " + (task.Text ?? "").Trim()
                   + (project == null ? "" : " [" + project.Name + "]");
        }

        public vsCommandStatus QueryStatus(string commandName)
        {
            var command = Application.Commands.All.First(c => c.Name == commandName);
            var status = vsCommandStatus.vsCommandStatusUnsupported;
            object text = null;
            ((IDTCommandTarget)command.AddIn.Object).QueryStatus(commandName, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
            return status;
        }

        public void ExecuteCommand(string name)
        {
            var command = Application.Commands.All.FirstOrDefault(c => c.Name == name);
            // Unknown, cancelled and unavailable commands are only logged here; the IDE's
            // ExecuteCommand throws for unknown or unavailable ones.
            if (command == null)
            {
                Echo("Command refused: " + name + " is not a command");
                return;
            }
            var cancel = false;
            foreach (var source in Events.Sources.Where(s => s.Guid == command.Guid && s.ID == command.ID).ToList())
                source.RaiseBeforeExecute(ref cancel);
            if (cancel)
            {
                Echo("Command refused: " + name + " was cancelled by an add-in");
                return;
            }
            var required = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            // Only add-in commands are asked for their status; built-in ones count as available
            // here, unlike the IDE.
            if (command.AddIn != null && (QueryStatus(name) & required) != required)
            {
                Echo("Command refused: " + name + " is not available");
                return;
            }
            Echo("> " + name);
            if (command.AddIn != null)
            {
                object varIn = null, varOut = null;
                var handled = false;
                ((IDTCommandTarget)command.AddIn.Object).Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
                return;
            }
            switch (name)
            {
                case "Build.BuildSolution":
                    Build("Build", false);
                    break;
                case "Build.CleanSolution":
                    Build("Clean", false);
                    break;
                // Both debug commands build, then run the program without a debugger.
                case "Debug.Start":
                case "Debug.StartWithoutDebugging":
                    Build("Build", true);
                    break;
                // Nothing is saved, where the IDE would save all open documents.
                case "File.SaveAll":
                    Echo("File.SaveAll: no open editor to save");
                    break;
                case "View.ErrorList":
                    Echo("Error List: " + ErrorList.Count + " item(s)");
                    foreach (var task in ErrorList)
                        Echo("  " + Describe(task));
                    break;
                case "Tools.AddinManager":
                    // Stands for unchecking the add-ins in the Add-in Manager, then checking them again.
                    UnloadAddIns(ext_DisconnectMode.ext_dm_UserClosed);
                    LoadAddIns();
                    break;
                case "View.NextError":
                    var tasks = ErrorList;
                    if (tasks.Count == 0)
                        Echo("View.NextError: the error list is empty");
                    else
                        tasks[_nextError++ % tasks.Count].Open();
                    break;
            }
        }

        private List<IVsUpdateSolutionEvents2> ProjectSinks
        {
            get { return Solution.UpdateSinks.OfType<IVsUpdateSolutionEvents2>().ToList(); }
        }

        /// <summary>
        /// The IDE's own build: every sink may cancel it before it starts; then each project is
        /// built in turn on a worker thread while the sink calls run on the UI thread.
        /// </summary>
        private void Build(string target, bool start)
        {
            if (_building)
            {
                Echo("Command refused: a build is running");
                return;
            }
            foreach (var sink in Solution.UpdateSinks.ToList())
            {
                var cancel = 0;
                sink.UpdateSolution_Begin(ref cancel);
                if (cancel != 0)
                    return;
            }
            _building = true;
            Pane("Build").Clear();
            new Thread(() =>
            {
                try
                {
                    var succeeded = BuildProjects(target);
                    // The first listed project runs, not the solution's startup project.
                    if (succeeded && start && Solution.Projects.Count > 0)
                        RunProgram(Solution.Projects[0]);
                }
                finally
                {
                    _building = false;
                }
            }).Start();
        }

        private bool BuildProjects(string target)
        {
            OnUi(() => Solution.UpdateSinks.ForEach(sink => { var cancel = 0; sink.UpdateSolution_StartUpdate(ref cancel); }));
            var succeeded = true;
            // Projects build one at a time in the order the solution lists them, with none of the
            // dependency ordering the IDE applies.
            foreach (var project in Solution.Projects)
            {
                var hierarchy = Dispatch.As<IVsHierarchy>(project);
                var cancelled = false;
                OnUi(() => ProjectSinks.ForEach(sink =>
                {
                    var cancel = 0;
                    // Both configurations are passed as null and the action as 0, where the IDE
                    // passes the project's configurations.
                    sink.UpdateProjectCfg_Begin(hierarchy, null, null, 0, ref cancel);
                    cancelled |= cancel != 0;
                }));
                if (cancelled)
                {
                    Pane("Build").OutputString("------ Skipped Build: Project: " + project.Name + ", Configuration: Debug Any CPU ------\r\n");
                    continue;
                }
                Pane("Build").OutputString("------ Build started: Project: " + project.Name + ", Configuration: Debug Any CPU ------\r\n");
                var success = BuildProject(project, target);
                succeeded &= success;
                OnUi(() => ProjectSinks.ForEach(sink => sink.UpdateProjectCfg_Done(hierarchy, null, null, 0, success ? 1 : 0, 0)));
            }
            // fModified is always 1 and fCancelCommand always 0, whatever the build did.
            OnUi(() => Solution.UpdateSinks.ForEach(sink => sink.UpdateSolution_Done(succeeded ? 1 : 0, 1, 0)));
            return succeeded;
        }

        private bool BuildProject(ProjectEntry project, string target)
        {
            int errors = 0, warnings = 0;
            // The configuration is always Debug, not the solution's active one.
            var info = new ProcessStartInfo(MSBuild,
                "\"" + project.FullPath + "\" -t:" + target + " -p:Configuration=Debug -v:minimal -nologo -clp:NoSummary -tl:off")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = System.Diagnostics.Process.Start(info))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                        continue;
                    // Errors and warnings are only counted from the text and never reach the error
                    // list, which holds only providers' tasks, unlike the IDE.
                    errors += line.Contains(": error ") ? 1 : 0;
                    warnings += line.Contains(": warning ") ? 1 : 0;
                    Pane("Build").OutputString(line.TrimEnd() + "\r\n");
                }
                process.WaitForExit();
                Pane("Build").OutputString("Compile complete -- " + errors + " errors, " + warnings + " warnings\r\n");
                return process.ExitCode == 0;
            }
        }

        private void RunProgram(ProjectEntry project)
        {
            var info = new ProcessStartInfo("dotnet", "run --no-build --project \"" + project.FullPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            Pane("Debug").OutputString("Starting " + project.Name + "\r\n");
            using (var process = System.Diagnostics.Process.Start(info))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    Pane("Debug").OutputString(line + "\r\n");
                process.WaitForExit();
                Pane("Debug").OutputString(project.Name + " exited with code " + process.ExitCode + "\r\n");
            }
        }
    }
}
