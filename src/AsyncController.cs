/*
 * Runs actions on the thread that called Initialize, through one hidden control. Initialize must
 * run first, on the UI thread, to create that control. ExecuteOnUiThread then blocks its caller
 * until InternalExecuteOnUiThread has run the action there. That method writes any exception to
 * the trace instead of rethrowing it.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace VSSpeeder
{
    public sealed class AsyncController
    {
        private static readonly AsyncController _asyncController = new AsyncController();

        private Control _routingControl;

        public static AsyncController Instance
        {
            get { return _asyncController; }
        }

        private AsyncController()
        {
        }

        public void Initialize(EnvDTE80.DTE2 dte)
        {
            var hwnd = dte.MainWindow.HWnd;
            var nativeWindow = new NativeWindow();
            nativeWindow.AssignHandle(hwnd);
            // The 1x1 control at -1000,-1000 is never shown; CreateControl gives it a handle on
            // the calling thread, which is where Invoke later runs delegates.
            _routingControl = new Control("VSSpeederRoutingControl", -1000, -1000, 1, 1);
            _routingControl.CreateControl();
        }

        public void ExecuteOnUiThread(Action<object> action, object parameter = null)
        {
            _routingControl.Invoke(new EventHandler(InternalExecuteOnUiThread), new CustomEventArgs() { ToExecute = action, Parameter = parameter }, EventArgs.Empty);
        }

        private void InternalExecuteOnUiThread(object sender, EventArgs e)
        {
            try
            {
                // Invoke hands its argument array to the handler in order, so the CustomEventArgs
                // arrives as sender and EventArgs.Empty as e.
                var customEventArgs = sender as CustomEventArgs;
                customEventArgs.ToExecute(customEventArgs.Parameter);
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception.ToString());
            }
        }
    }

    public class CustomEventArgs : EventArgs
    {
        public Action<object> ToExecute { get; set; }

        public object Parameter { get; set; }
    }
}
