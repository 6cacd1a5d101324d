// Stand-in for the Visual Studio SDK's Microsoft.VisualStudio.Shell: the served package needs WPF,
// which Mono lacks. Only what the add-in calls is here.
using System;
using System.Runtime.InteropServices;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>
    /// Turns the IDE's OLE service provider into a managed one: each service is asked for by the
    /// GUID of its type.
    /// </summary>
    public class ServiceProvider : IServiceProvider
    {
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        private readonly IOleServiceProvider _provider;

        public ServiceProvider(IOleServiceProvider provider)
        {
            _provider = provider;
        }

        /// <summary>The IDE's own provider; the IDE sets it when it starts.</summary>
        public static ServiceProvider GlobalProvider { get; set; }

        public object GetService(Type serviceType)
        {
            var service = serviceType.GUID;
            var iid = IID_IUnknown;
            IntPtr unknown;
            if (_provider.QueryService(ref service, ref iid, out unknown) != 0 || unknown == IntPtr.Zero)
                return null;
            try
            {
                return Marshal.GetObjectForIUnknown(unknown);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }
    }

    public abstract class Package
    {
        public static object GetGlobalService(Type serviceType)
        {
            return ServiceProvider.GlobalProvider?.GetService(serviceType);
        }
    }
}
