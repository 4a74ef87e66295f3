// Stands in for the Azure SDK 1.x namespace Microsoft.WindowsAzure.ServiceRuntime, which no
// registry serves: the members the roles call, plus Initialize, ApplyConfiguration and Stop, by
// which the role host and the tests hand in a deployed instance, change its settings and stop it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public abstract class RoleEntryPoint
    {
        public virtual bool OnStart() => true;

        public virtual void Run() => Thread.Sleep(Timeout.Infinite);

        public virtual void OnStop() { }
    }

    public static class RoleEnvironment
    {
        private static IDictionary<string, string> settings = new Dictionary<string, string>();
        private static IDictionary<string, string> localResources = new Dictionary<string, string>();
        private static bool recycleRequested;

        public static event EventHandler<RoleEnvironmentChangingEventArgs> Changing;
        public static event EventHandler<RoleEnvironmentChangedEventArgs> Changed;
        public static event EventHandler<RoleEnvironmentStoppingEventArgs> Stopping;

        public static RoleInstance CurrentRoleInstance { get; private set; }

        public static string GetConfigurationSettingValue(string configurationSettingName) => Lookup(settings, configurationSettingName);

        public static LocalResource GetLocalResource(string localResourceName) => new LocalResource(Lookup(localResources, localResourceName));

        public static void RequestRecycle() => recycleRequested = true;

        /// <summary>
        /// Host side: hands in a freshly deployed instance and forgets the handlers and the
        /// recycle request of any instance before it.
        /// </summary>
        public static void Initialize(IDictionary<string, string> settings, IDictionary<string, string> localResources, IDictionary<string, IPEndPoint> endpoints)
        {
            RoleEnvironment.settings = new Dictionary<string, string>(settings);
            RoleEnvironment.localResources = new Dictionary<string, string>(localResources);
            CurrentRoleInstance = new RoleInstance(endpoints.ToDictionary(e => e.Key, e => new RoleInstanceEndpoint(e.Value)));
            Changing = null; Changed = null; Stopping = null;
            recycleRequested = false;
        }

        /// <summary>
        /// Host side: raises Changing with one change per changed setting. Returns true when the
        /// instance must be recycled: a Changing handler cancelled, or RequestRecycle was called.
        /// Otherwise the new values are kept and Changed is raised.
        /// </summary>
        public static bool ApplyConfiguration(IDictionary<string, string> newSettings)
        {
            var changes = settings.Keys.Union(newSettings.Keys)
                .Where(name => !settings.ContainsKey(name) || !newSettings.ContainsKey(name) || settings[name] != newSettings[name])
                .Select(name => (RoleEnvironmentChange)new RoleEnvironmentConfigurationSettingChange(name))
                .ToList().AsReadOnly();
            var changing = new RoleEnvironmentChangingEventArgs(changes);
            Changing?.Invoke(null, changing);
            if (changing.Cancel)
            {
                return true;
            }
            settings = new Dictionary<string, string>(newSettings);
            Changed?.Invoke(null, new RoleEnvironmentChangedEventArgs(changes));
            return recycleRequested;
        }

        /// <summary>
        /// Host side: raises Stopping before the host calls OnStop.
        /// </summary>
        public static void Stop() => Stopping?.Invoke(null, new RoleEnvironmentStoppingEventArgs());

        // A setting or local resource that the role does not declare throws, as in Azure.
        private static string Lookup(IDictionary<string, string> values, string name) =>
            values.TryGetValue(name, out string value) ? value : throw new KeyNotFoundException("The role declares no " + name);
    }

    public abstract class RoleEnvironmentChange { }

    public class RoleEnvironmentConfigurationSettingChange : RoleEnvironmentChange
    {
        internal RoleEnvironmentConfigurationSettingChange(string configurationSettingName) => ConfigurationSettingName = configurationSettingName;
        public string ConfigurationSettingName { get; }
    }

    /// <summary>Setting Cancel makes the fabric recycle the instance.</summary>
    public class RoleEnvironmentChangingEventArgs : CancelEventArgs
    {
        internal RoleEnvironmentChangingEventArgs(ReadOnlyCollection<RoleEnvironmentChange> changes) => Changes = changes;
        public ReadOnlyCollection<RoleEnvironmentChange> Changes { get; }
    }

    public class RoleEnvironmentChangedEventArgs : EventArgs
    {
        internal RoleEnvironmentChangedEventArgs(ReadOnlyCollection<RoleEnvironmentChange> changes) => Changes = changes;
        public ReadOnlyCollection<RoleEnvironmentChange> Changes { get; }
    }

    public class RoleEnvironmentStoppingEventArgs : EventArgs { }

    public class RoleInstance
    {
        internal RoleInstance(IDictionary<string, RoleInstanceEndpoint> instanceEndpoints) => InstanceEndpoints = instanceEndpoints;
        public IDictionary<string, RoleInstanceEndpoint> InstanceEndpoints { get; }
    }

    public class RoleInstanceEndpoint
    {
        internal RoleInstanceEndpoint(IPEndPoint ipEndpoint) => IPEndpoint = ipEndpoint;
        public IPEndPoint IPEndpoint { get; }
    }

    public class LocalResource
    {
        internal LocalResource(string rootPath) => RootPath = rootPath;
        public string RootPath { get; }
    }
}
