// Stands in for the Azure fabric and, for a web role, IIS: deploys one role into a fresh role root,
// runs its RoleEntryPoint, serves a web role's site, recycles the instance when a configuration
// change is cancelled, and stops on Ctrl+C. Run from the folder of ServiceDefinition.csdef and
// ServiceConfiguration.cscfg: RoleHost ROLE FOLDER.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace RoleHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string role = args[0], from = Path.GetFullPath(args[1]).TrimEnd('/');
            string root = Path.Combine(Path.GetTempPath(), "RoleHost-" + role + "-" + Guid.NewGuid().ToString("N"));
            string approot = Path.Combine(root, "approot");
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = approot + file.Substring(from.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Environment.SetEnvironmentVariable("RoleRoot", root);
            Console.WriteLine("Role root: " + root);

            XElement definition = XDocument.Load("ServiceDefinition.csdef").Root.Elements().Single(e => (string)e.Attribute("name") == role);
            var resources = definition.Descendants(definition.Name.Namespace + "LocalStorage")
                .ToDictionary(e => (string)e.Attribute("name"), e => Directory.CreateDirectory(Path.Combine(root, (string)e.Attribute("name"))).FullName);
            var ports = definition.Descendants(definition.Name.Namespace + "InputEndpoint")
                .ToDictionary(e => (string)e.Attribute("name"), e => (int)e.Attribute("port"));
            bool webRole = definition.Name.LocalName == "WebRole";
            if (webRole)
            {
                // System.Web loads Site in an application domain based in approot, from its bin.
                File.Copy(typeof(Site).Assembly.Location, Path.Combine(approot, "bin", "RoleHost.exe"));
                var site = (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", approot);
                site.Listen("http://127.0.0.1:" + ports["HttpIn"] + "/");
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            var settings = Settings(role);
            while (true)
            {
                // Each instance gets an application domain of its own, which a recycle unloads.
                AppDomain domain = AppDomain.CreateDomain(role);
                var instance = (Instance)domain.CreateInstanceAndUnwrap(typeof(Instance).Assembly.FullName, typeof(Instance).FullName);
                if (!instance.Start(Path.Combine(approot, webRole ? "bin" : "", role + ".dll"), settings, resources, ports))
                {
                    Console.WriteLine("OnStart returned false");
                    return 1;
                }
                bool recycle = false;
                while (!recycle && !stop.WaitOne(1000))
                {
                    var changed = Settings(role);
                    if (!changed.SequenceEqual(settings))
                    {
                        settings = changed;
                        // An instance recycles here only when a changed setting is applied.
                        // RequestRecycle alone, which in Azure stops and restarts the instance,
                        // takes effect only with the next setting change.
                        recycle = instance.ApplyConfiguration(settings);
                    }
                }
                instance.Stop();
                AppDomain.Unload(domain);
                if (!recycle)
                {
                    return 0;
                }
                Console.WriteLine("Recycling the instance");
            }
        }

        private static Dictionary<string, string> Settings(string role)
        {
            XElement configuration = XDocument.Load("ServiceConfiguration.cscfg").Root;
            return configuration.Elements(configuration.Name.Namespace + "Role").Single(e => (string)e.Attribute("name") == role)
                .Descendants(configuration.Name.Namespace + "Setting").ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("value"));
        }
    }

    /// <summary>
    /// One role instance: hands in its settings, local storage and endpoints, traces to the
    /// console, calls OnStart, then Run on a thread of its own.
    /// </summary>
    public class Instance : MarshalByRefObject
    {
        private RoleEntryPoint entryPoint;

        public override object InitializeLifetimeService() => null;

        public bool Start(string assembly, Dictionary<string, string> settings, Dictionary<string, string> resources, Dictionary<string, int> ports)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            RoleEnvironment.Initialize(settings, resources, ports.ToDictionary(p => p.Key, p => new IPEndPoint(IPAddress.Loopback, p.Value)));
            entryPoint = (RoleEntryPoint)Activator.CreateInstance(Assembly.LoadFrom(assembly).GetTypes().Single(t => t.IsSubclassOf(typeof(RoleEntryPoint))));
            if (!entryPoint.OnStart())
            {
                return false;
            }
            // The host does not watch for Run to return and keeps the instance going, whereas
            // Azure recycles an instance whose Run returns.
            new Thread(entryPoint.Run) { IsBackground = true }.Start();
            return true;
        }

        public bool ApplyConfiguration(Dictionary<string, string> settings) => RoleEnvironment.ApplyConfiguration(settings);

        public void Stop()
        {
            RoleEnvironment.Stop();
            entryPoint.OnStop();
        }
    }

    /// <summary>
    /// The web role's site, served from an HttpListener in System.Web's application domain.
    /// </summary>
    public class Site : MarshalByRefObject
    {
        public override object InitializeLifetimeService() => null;

        public void Listen(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Serving the site at " + prefix);
            new Thread(() =>
            {
                while (true)
                {
                    HttpRuntime.ProcessRequest(new Request(listener.GetContext()));
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// One request, with "/" as Default.aspx.
    /// </summary>
    internal class Request : SimpleWorkerRequest
    {
        private readonly HttpListenerContext context;

        /// <summary>
        /// Only the root path maps to Default.aspx, whereas IIS tries its default document list in
        /// any folder.
        /// </summary>
        public Request(HttpListenerContext context)
            : base(context.Request.Url.AbsolutePath == "/" ? "Default.aspx" : context.Request.Url.AbsolutePath.Substring(1), context.Request.Url.Query.TrimStart('?'),
                  new StreamWriter(context.Response.OutputStream) { AutoFlush = true })
        {
            this.context = context;
        }

        public override void SendStatus(int statusCode, string statusDescription) => context.Response.StatusCode = statusCode;

        public override void EndOfRequest() => context.Response.Close();
    }
}
