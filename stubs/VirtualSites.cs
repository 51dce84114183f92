// Stand-in for the platform SDK's virtual site, inter-service, service registration and directory
// pieces (Obrotro.Fma.Sdk.ServiceCommon, .InterServiceManager, .ActiveDirectory) and for the
// controller's virtual site context (Obrotro.Cds.VirtualSites). The inter-service coordinator is
// not rebuilt: this machine counts as registered between a successful Initialize and Terminate.
// Service and virtual site registries are plain XML files named by the -SvcRegistry,
// -SvcDiscovery and -VirtualSiteRegistry settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Obrotro.Cds.DAL;
using Obrotro.Cds.Settings;
using Obrotro.Cds.VirtualSites;
using Obrotro.Fma.Sdk.ActiveDirectory.Interfaces;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.InterServiceManager.ServiceDiscovery;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.ServiceCommon.Settings;
using Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteProvider;
using Obrotro.Fma.Sdk.SiteServices;
using Obrotro.Cds.Controller.DAL;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.InterServiceManager.Types
{
    /// <summary>One service instance as registries and discovery list it.</summary>
    public class ServiceInstance
    {
        public string Address { get; set; }
        public string Binding { get; set; }
        public string InterfaceType { get; set; }
        public int Version { get; set; }
    }
}

namespace Obrotro.Fma.Sdk.InterServiceManager
{
    public interface IInterServiceManager
    {
        void Initialize(Guid siteUid, ServiceInstanceProvider provider);
        bool IsThisMachineRegistered();
        void Terminate();
    }

    /// <summary>
    /// Stand-in for the inter-service coordinator's client.
    /// </summary>
    internal class InterServiceManager : IInterServiceManager
    {
        private readonly IFmaLog _log;
        private volatile bool _registered;

        internal InterServiceManager(IFmaLog log)
        {
            _log = log;
        }

        public void Initialize(Guid siteUid, ServiceInstanceProvider provider)
        {
            var instances = provider.Instances;
            _log.TraceMsg($"ISM: initialised for site {siteUid} with {instances.Count} service instances: {string.Join(", ", instances.Select(i => i.Address))}");
            _registered = true;
        }

        public bool IsThisMachineRegistered() => _registered;

        public void Terminate()
        {
            _log.TraceMsg("ISM: terminated");
            _registered = false;
        }
    }
}

namespace Obrotro.Fma.Sdk.InterServiceManager.ServiceDiscovery
{
    /// <summary>The service instances the coordinator client may contact.</summary>
    public class ServiceInstanceProvider
    {
        internal ServiceInstanceProvider(IList<ServiceInstance> instances)
        {
            Instances = instances;
        }

        public IList<ServiceInstance> Instances { get; }
    }

    public static class IsmFactory
    {
        /// <summary>
        /// The given instances plus those the discovery registry files list.
        /// </summary>
        public static ServiceInstanceProvider CreateServiceDiscovery(IInterServiceManager ism, IList<ServiceInstance> instances)
        {
            var all = instances.ToList();
            foreach (var file in ServiceSettings.Instance.ServiceDiscoverySettings.Select(s => s.Path).Distinct().Where(File.Exists))
            {
                all.AddRange(XDocument.Load(file).Root.Elements("Instance").Select(e => new ServiceInstance
                {
                    Address = (string)e.Attribute("Address"),
                    Binding = (string)e.Attribute("Binding"),
                    InterfaceType = (string)e.Attribute("InterfaceType"),
                    Version = (int?)e.Attribute("Version") ?? 1
                }));
            }
            return new ServiceInstanceProvider(all);
        }
    }
}

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    public interface IVirtualSiteDescriptor
    {
        Guid VirtualSiteId { get; }
        string Name { get; }
    }

    public interface IVirtualSiteHost
    {
        VirtualSiteContext Start(IVirtualSiteDescriptor virtualSiteDescriptor, IInterServiceManager ism);
        void Stop(VirtualSiteContext virtualSiteContext);
    }

    /// <summary>The running state of one virtual site.</summary>
    public abstract class VirtualSiteContext : IDisposable
    {
        protected VirtualSiteContext(IVirtualSiteDescriptor descriptor, IInterServiceManager ism)
        {
            Descriptor = descriptor;
            Ism = ism;
        }

        public IVirtualSiteDescriptor Descriptor { get; }

        public IInterServiceManager Ism { get; }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    internal class VirtualSiteDescriptor : IVirtualSiteDescriptor
    {
        public Guid VirtualSiteId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Starts this service's virtual sites through the host: one on-premises site by default;
    /// with the Registry provider, the sites its registry file lists, enrolling a new one when
    /// none is listed and auto-enrollment is allowed.
    /// </summary>
    public static class VirtualSiteManager
    {
        private static readonly List<VirtualSiteContext> Sites = new List<VirtualSiteContext>();
        private static IVirtualSiteHost _host;
        private static IFmaLog _log;

        public static bool Initialized { get; private set; }

        public static void Initialize(string computerSid, string serviceName, IVirtualSiteHost host, IFmaLog log)
        {
            _host = host;
            _log = log;
            Initialized = true;
            log.TraceMsg($"VirtualSiteManager: initialised for {serviceName} on {computerSid}");
        }

        public static void Start()
        {
            foreach (var descriptor in FindSites())
            {
                _log.TraceMsg($"VirtualSiteManager: starting virtual site {descriptor.VirtualSiteId} ({descriptor.Name})");
                lock (Sites)
                {
                    Sites.Add(_host.Start(descriptor, new InterServiceManager.InterServiceManager(_log)));
                }
            }
        }

        public static void Closedown()
        {
            lock (Sites)
            {
                foreach (var site in Sites)
                {
                    _log.TraceMsg($"VirtualSiteManager: stopping virtual site {site.Descriptor.VirtualSiteId}");
                    _host.Stop(site);
                }
                Sites.Clear();
            }
        }

        public static IEnumerable<IVirtualSiteDescriptor> GetVirtualSites()
        {
            lock (Sites)
            {
                return Sites.Select(s => s.Descriptor).ToList();
            }
        }

        private static IList<IVirtualSiteDescriptor> FindSites()
        {
            var settings = ServiceSettings.Instance;
            if (settings.VirtualSiteProviderType != VirtualSiteProviderType.Registry)
            {
                return new IVirtualSiteDescriptor[] { new VirtualSiteDescriptor { VirtualSiteId = Guid.Empty, Name = "OnPremises" } };
            }

            var file = settings.VirtualSiteRegistrySettings?.Path ?? throw new InvalidOperationException("No virtual site registry is set");
            var document = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("VirtualSites"));
            var sites = document.Root.Elements("Site").Select(e => (IVirtualSiteDescriptor)new VirtualSiteDescriptor { VirtualSiteId = (Guid)e.Attribute("Id"), Name = (string)e.Attribute("Name") }).ToList();
            if (sites.Count == 0 && settings.SiteAutoEnrollmentEnabled)
            {
                var enrolled = new VirtualSiteDescriptor { VirtualSiteId = Guid.NewGuid(), Name = "Enrolled" };
                _log.TraceMsg($"VirtualSiteManager: enrolling new virtual site {enrolled.VirtualSiteId}");
                document.Root.Add(new XElement("Site", new XAttribute("Id", enrolled.VirtualSiteId), new XAttribute("Name", enrolled.Name)));
                document.Save(file);
                sites.Add(enrolled);
            }
            return sites;
        }
    }
}

namespace Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration
{
    public static class ServiceRegistryBackendFactory
    {
        /// <summary>The service registry files to write.</summary>
        public static IList<string> GetBackend() => ServiceSettings.Instance.ServiceRegistrySettings.Select(s => s.Path).Distinct().ToList();
    }

    [Serializable]
    public class ServiceRegistrationInternalErrorException : Exception
    {
        public ServiceRegistrationInternalErrorException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Writes this controller's service instances, for each virtual site, to the registry files;
    /// Dispose removes them again.
    /// </summary>
    public sealed class ServiceRegistration : IDisposable
    {
        private readonly IList<string> _files;
        private readonly Func<ServiceInstance[]> _instances;
        private readonly Func<IEnumerable<IVirtualSiteDescriptor>> _virtualSites;
        private readonly string _host = Environment.MachineName;

        public ServiceRegistration(IList<string> files, Func<ServiceInstance[]> instances, Func<IEnumerable<IVirtualSiteDescriptor>> virtualSites)
        {
            _files = files ?? throw new ArgumentNullException(nameof(files));
            _instances = instances ?? throw new ArgumentNullException(nameof(instances));
            _virtualSites = virtualSites ?? throw new ArgumentNullException(nameof(virtualSites));
        }

        public static bool IsFeatureEnabled() => ServiceSettings.Instance.ServiceRegistrySettings.Count > 0;

        public void Start()
        {
            var sites = _virtualSites().ToList();
            var instances = _instances();
            Edit(root =>
            {
                foreach (var site in sites)
                {
                    foreach (var instance in instances)
                    {
                        root.Add(new XElement("Instance",
                            new XAttribute("VirtualSiteId", site.VirtualSiteId),
                            new XAttribute("Host", _host),
                            new XAttribute("Address", instance.Address ?? string.Empty),
                            new XAttribute("Binding", instance.Binding ?? string.Empty),
                            new XAttribute("InterfaceType", instance.InterfaceType ?? string.Empty),
                            new XAttribute("Version", instance.Version)));
                    }
                }
            });
            Log.TraceMsg("ServiceRegistration: registered {0} instances for {1} virtual sites", instances.Length, sites.Count);
        }

        public void Dispose()
        {
            Edit(root => root.Elements("Instance").Where(e => (string)e.Attribute("Host") == _host).Remove());
            Log.TraceMsg("ServiceRegistration: instances removed");
        }

        private void Edit(Action<XElement> edit)
        {
            foreach (var file in _files)
            {
                try
                {
                    var document = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("ServiceRegistry"));
                    edit(document.Root);
                    document.Save(file);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Xml.XmlException)
                {
                    throw new ServiceRegistrationInternalErrorException("Service registry " + file + " cannot be written", ex);
                }
            }
        }
    }
}

namespace Obrotro.Fma.Sdk.ActiveDirectory.Interfaces
{
    public interface IActiveDirectoryProvider
    {
        string FindThisComputerSid();
        ComputerAttributes FindAttributesForComputerSid(string sid, string[] attributes);
    }

    public class ComputerAttributes
    {
        public string Dns { get; set; }
    }
}

namespace Obrotro.Fma.Sdk.ActiveDirectory
{
    using Obrotro.Fma.Sdk.ActiveDirectory.Interfaces;

    /// <summary>
    /// Stand-in for the directory: this machine's SID is derived from its name, its DNS name
    /// comes from the resolver.
    /// </summary>
    public class ActiveDirectoryProvider : IActiveDirectoryProvider
    {
        public static IActiveDirectoryProvider CreateInstance() => new ActiveDirectoryProvider();

        public string FindThisComputerSid()
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "S-1-5-21-{0}-{1}-{2}-1000",
                    BitConverter.ToUInt32(hash, 0), BitConverter.ToUInt32(hash, 4), BitConverter.ToUInt32(hash, 8));
            }
        }

        public ComputerAttributes FindAttributesForComputerSid(string sid, string[] attributes)
        {
            if (sid != FindThisComputerSid())
            {
                throw new ArgumentException("Unknown computer SID " + sid);
            }

            string dns;
            try
            {
                dns = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName;
            }
            catch (System.Net.Sockets.SocketException)
            {
                dns = Environment.MachineName;
            }
            return new ComputerAttributes { Dns = dns };
        }
    }
}

namespace Obrotro.Cds
{
    /// <summary>The inter-service manager's log.</summary>
    public static class IsmLog
    {
        public static IFmaLog Instance { get; } = new LogSourceModule("ISM", "5C0E5A55-3E1A-4C55-9D66-2F1B7B0E9A11").WithTransactionId();
    }
}

namespace Obrotro.Cds.VirtualSites
{
    using Obrotro.Cds.Xms.Multiplexer;

    public enum BootstrapStates
    {
        NotConfigured,
        Disconnected,
        HostMismatch,
        ControllerCommunicationOk
    }

    /// <summary>What the site manager makes public.</summary>
    public interface ISiteManager
    {
        BootstrapStates BootstrapState { get; }
        BootstrapStates EffectiveBootstrapState { get; }
        bool ControllerDalStillInUse { get; }
        ISiteServiceManager Ssm { get; }
        void SetSiteName(string name);
        void RestartSite();
        void WakeUp();
    }

    public class ComponentReadyEventArgs : EventArgs
    {
        public ComponentReadyEventArgs(bool isReady)
        {
            IsReady = isReady;
        }

        public bool IsReady { get; }
    }

    /// <summary>One component of a site.</summary>
    public interface ISiteComponent : IDisposable
    {
        event EventHandler<ComponentReadyEventArgs> NotifyReady;
        void Start();
        void Stop();
    }

    /// <summary>One configured service, as it is registered.</summary>
    public class ConfigServiceInfo
    {
        public string Address { get; set; }
        public string Binding { get; set; }
        public string InterfaceType { get; set; }
        public int Version { get; set; }
    }

    /// <summary>What the controller offers its virtual sites.</summary>
    public interface IControllerExternalAccess
    {
        string FirewallRuleName { get; }
        int[] GetFirewallPorts();
        ComponentUrl[] GetHttpUrls();
        IList<ConfigServiceInfo> ServiceInstances { get; }
        IXmlMultiplexer XmlServices { get; }
    }

    /// <summary>The zones of a single-zone site: the site itself is its one zone.</summary>
    public class ZoneInfo
    {
        internal ZoneInfo(Guid zoneUid)
        {
            LocalZoneUid = zoneUid;
        }

        public Guid LocalZoneUid { get; }

        public Guid PrimaryZoneUid => LocalZoneUid;

        public Guid GetZoneForController(Guid controllerUid) => LocalZoneUid;
    }

    /// <summary>
    /// The controller's context of one virtual site, holding the site's objects by name.
    /// </summary>
    public class VSC : VirtualSiteContext
    {
        private readonly Dictionary<string, object> _siteObjects = new Dictionary<string, object>();

        public VSC(IVirtualSiteDescriptor descriptor, IInterServiceManager ism) : base(descriptor, ism)
        {
            ZoneInfo = new ZoneInfo(descriptor.VirtualSiteId);
        }

        public static VSC TheOneTrueVsc { get; set; }

        public static void Initialize()
        {
            TheOneTrueVsc = null;
        }

        public Guid VirtualSiteId => Descriptor.VirtualSiteId;
        public IControllerExternalAccess ControllerAccess { get; set; }
        public ISiteManager SiteManager { get; set; }
        public SchemaFeature SchemaFeature { get; set; }
        public IActiveDirectoryProvider ADProvider { get; set; }
        public FeatureToggles FeatureToggles { get; set; }
        public DalContext DalContext { get; set; }
        public ZoneInfo ZoneInfo { get; }

        /// <summary>Called when the site is about to use the controller DAL again.</summary>
        public EventHandler ControllerDalOk { get; set; }

        public IControllerDAL ControllerDal => Get<IControllerDAL>("ControllerDal");

        public ISiteServiceManager Ssm => Get<ISiteServiceManager>("Ssm");

        public T CreateSiteObject<T>(string name, Func<T> create)
        {
            var created = create();
            lock (_siteObjects)
            {
                _siteObjects[name] = created;
            }
            return created;
        }

        public void DisposeSiteObject(string name)
        {
            object siteObject;
            lock (_siteObjects)
            {
                _siteObjects.TryGetValue(name, out siteObject);
                _siteObjects.Remove(name);
            }
            (siteObject as IDisposable)?.Dispose();
        }

        private T Get<T>(string name) where T : class
        {
            lock (_siteObjects)
            {
                return _siteObjects.TryGetValue(name, out var siteObject) ? siteObject as T : null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            foreach (var name in _siteObjects.Keys.ToList())
            {
                DisposeSiteObject(name);
            }
        }
    }
}
