/*
 * Connects to the IDE, builds one SolutionEventsListener and advises it for build-manager and
 * solution events. It also sets up three menu commands. QueryStatus reports each command's state
 * from the stored ForceParallelBuilds setting and the listener's Building flag. Exec toggles that
 * setting, asks the listener to kill the build, or opens the settings form. OnDisconnection
 * deletes the commands, unadvises with the saved cookies and clears the static _loaded flag so
 * that a later connection can set up again.
 */
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using VSSpeeder.Properties;
using Microsoft.VisualStudio.Shell;
using VSSpeeder.Utils;

namespace VSSpeeder
{
    
    /// <summary>
    /// Visual Studio add-in entry point. It hooks the solution build events and supplies the
    /// menu commands that switch parallel building on or off, cancel a running parallel build and
    /// open the settings.
    /// </summary>
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        /// <summary>
        /// This is static so that a second OnConnection call, even on a new instance, returns
        /// early until OnDisconnection. Without that, the build and solution events would be
        /// advised twice.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Created once per connection and set to null in OnDisconnection; both connect and
        /// disconnect test it for null.
        /// </summary>
        private SolutionEventsListener _eventsListener;
        /// <summary>
        /// This cookie and the solution cookie below come from the Advise calls in OnConnection and
        /// are needed to unadvise in OnDisconnection.
        /// </summary>
        private uint _solutionBuildManagerCookie;
        private uint _solutionCookie;
        /// <summary>
        /// QueryStatus and Exec match this command by the full name
        /// "VSSpeeder.Connect.EnableParallelBuilds", so the two must stay in step.
        /// </summary>
        private readonly CommandWithButton _enableParallelBuilds =
            new CommandWithButton("EnableParallelBuilds", "Parallel Build", "Enable/Disable Parallel Build",
                                  56, 
                                  "Debug",
                                  "Build",
                                  null);

        /// <summary>
        /// The listener reads this to query the solution's project count. It is set each time the
        /// listener is created.
        /// </summary>
        public Microsoft.VisualStudio.Shell.ServiceProvider VSServiceProvider;
        private AddIn _addInInstance;

        /// <summary>
        /// Exposed so the listener can call Refresh on it when a parallel build starts.
        /// </summary>
        public CommandWithButton CancelParallelBuilds
        {
            get { return _cancelParallelBuilds; }
        }
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            if (_loaded)
                return;
            _loaded = true;

            // Must be set before the listener is built, because the listener's constructor reads
            // ApplicationObject for the output window and the command events.
            ApplicationObject = (DTE2)application;
            
            _addInInstance = (AddIn)addInInst;
            // Called during connection so the routing control exists on this thread before any
            // rerun is marshalled to it.
            AsyncController.Instance.Initialize(ApplicationObject);
            
            if (_eventsListener == null)
            {
                _eventsListener = new SolutionEventsListener(this);
                VSServiceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)application);

                var buildManager = (IVsSolutionBuildManager)VSServiceProvider.GetService(typeof(SVsSolutionBuildManager));
                // OnDisconnection unadvises with the cookies.
                buildManager.AdviseUpdateSolutionEvents(_eventsListener, out _solutionBuildManagerCookie);

                var solution = (IVsSolution)VSServiceProvider.GetService(typeof(SVsSolution));
                solution.AdviseSolutionEvents(_eventsListener, out _solutionCookie);
            }

            // Commands are initialized only for UI-setup, startup and after-startup connections.
            if (connectMode == ext_ConnectMode.ext_cm_UISetup || connectMode == ext_ConnectMode.ext_cm_Startup || connectMode == ext_ConnectMode.ext_cm_AfterStartup)
            {
                _enableParallelBuilds.Initialize(ApplicationObject, _addInInstance);
                _cancelParallelBuilds.Initialize(ApplicationObject, _addInInstance);
                _settings.Initialize(ApplicationObject, _addInInstance);
            }
        }

        private readonly CommandWithButton _cancelParallelBuilds = new CommandWithButton(
            "CancelParallelBuilds",
            "Cancel Parallel Build",
            "Cancel Parallel Build",
            579,
            "Debug",
            "Build",
            "Global::Ctrl+Break"
            );

        private readonly CommandWithButton _settings = new CommandWithButton(
            "Settings",
            "Parallel Build Settings",
            "Parallel Build Settings",
            642,
            "Debug",
            "Tools",
            null
            );

        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            _enableParallelBuilds?.Delete();
            _cancelParallelBuilds?.Delete();
            _settings?.Delete();

            // Unsubscribes the listener and lets a later connection, on this or a new instance,
            // set up again.
            if (_eventsListener != null)
            {
                ((IVsSolutionBuildManager)VSServiceProvider.GetService(typeof(SVsSolutionBuildManager))).UnadviseUpdateSolutionEvents(_solutionBuildManagerCookie);
                ((IVsSolution)VSServiceProvider.GetService(typeof(SVsSolution))).UnadviseSolutionEvents(_solutionCookie);
                _eventsListener.ErrorProvider.Clear();
                _eventsListener = null;
                _loaded = false;
            }
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            // Only the plain status query is answered; requests for command text leave status
            // unchanged.
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
            {
                if (commandName == "VSSpeeder.Connect.EnableParallelBuilds")
                {
                    // With no saved solution open, the toggle is reported as unsupported.
                    if (ApplicationObject.Solution == null || string.IsNullOrEmpty(ApplicationObject.Solution.FullName))
                        status = vsCommandStatus.vsCommandStatusUnsupported;
                    else
                    {
                        status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                        // Latched while parallel builds are forced, otherwise Ninched, so the
                        // button's state follows the setting.
                        status |= (Settings.Default.ForceParallelBuilds
                                        ? vsCommandStatus.vsCommandStatusLatched
                                        : vsCommandStatus.vsCommandStatusNinched);
                    }
                }

                if (commandName == "VSSpeeder.Connect.CancelParallelBuilds")
                {
                    // Offered only while the listener reports a parallel build in progress.
                    if (ApplicationObject.Solution == null || string.IsNullOrEmpty(ApplicationObject.Solution.FullName) || !_eventsListener.Building)
                        status = vsCommandStatus.vsCommandStatusUnsupported;
                    else
                        status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                }

                if (commandName == "VSSpeeder.Connect.Settings")
                    status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
            }
        }

        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            // Stays false for other command names and for execute options other than DoDefault.
            handled = false;
            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {
                if (commandName == "VSSpeeder.Connect.EnableParallelBuilds")
                {
                    // The listener reads this flag at the start of each solution build, so the
                    // toggle takes effect from the next build.
                    Settings.Default.ForceParallelBuilds = !Settings.Default.ForceParallelBuilds;
                    RefreshMenuCaptions();
                    handled = true;
                }
                if (commandName == "VSSpeeder.Connect.CancelParallelBuilds")
                {
                    // Stops the runner and clears Building, after which QueryStatus reports the
                    // cancel command as unsupported.
                    _eventsListener.KillBuild();
                    RefreshMenuCaptions();
                    handled = true;
                }
                if (commandName == "VSSpeeder.Connect.Settings")
                {
                    // Modal; the form's check boxes are bound to Settings.Default, so changes
                    // apply as soon as they are toggled.
                    new VSSpeedSettings().ShowDialog();
                    handled = true;
                }
            }
        }

        private void RefreshMenuCaptions()
        {
            // The caption names the action the next click performs, the opposite of the current
            // setting.
            _enableParallelBuilds.ChangeCaption(Settings.Default.ForceParallelBuilds ? "Disable Parallel Builds" : "Enable Parallel Builds");
        }

        /// <summary>
        /// Set in OnConnection; QueryStatus and the listener dereference it, so it must be set
        /// before they run.
        /// </summary>
        public DTE2 ApplicationObject { get; private set; }
    }

    
}
