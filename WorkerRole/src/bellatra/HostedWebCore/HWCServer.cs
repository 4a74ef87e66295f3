using System.Runtime.InteropServices;

namespace bellatra.HostedWebCore
{
    /// <summary>
    /// Starts and stops IIS Hostable Web Core with a given
    /// applicationHost.config and root web.config
    /// </summary>
    public class HWCServer
    {
        private const string InstanceName = "bellatra.HostedWebCore";

        private readonly string appHostConfigPath;
        private readonly string rootWebConfigPath;

        public HWCServer(string appHostConfigPath, string rootWebConfigPath)
        {
            this.appHostConfigPath = appHostConfigPath;
            this.rootWebConfigPath = rootWebConfigPath;
        }

        /// <summary>
        /// Activate Hostable Web Core; a failing HRESULT throws.
        /// </summary>
        public void Start()
        {
            Marshal.ThrowExceptionForHR(WebCoreActivate(appHostConfigPath, rootWebConfigPath, InstanceName));
        }

        /// <summary>
        /// Shut Hostable Web Core down; a failing HRESULT throws.
        /// </summary>
        public void Stop()
        {
            Marshal.ThrowExceptionForHR(WebCoreShutdown(false));
        }

        [DllImport("hwebcore.dll", CharSet = CharSet.Unicode)]
        private static extern int WebCoreActivate(string appHostConfigPath, string rootWebConfigPath, string instanceName);

        [DllImport("hwebcore.dll")]
        private static extern int WebCoreShutdown(bool immediate);
    }
}
