// Stand-in for the site database and the data access layers over it (Obrotro.Fma.Sdk.Dal,
// .Dal.Probe, Obrotro.Fma.Sdk.Utilities.Service, Obrotro.Cds.DAL, Obrotro.Cds.Controller.DAL and
// the broker SDK's database probe). The database is one plain XML file, the data store, named by
// the -DataStore setting; README.md shows a minimal one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obrotro.Cds.Broker;
using Obrotro.Cds.DAL;
using Obrotro.Cds.VirtualSites;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCommon.Settings;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.Fma.Sdk.Dal
{
    /// <summary>
    /// Reads and writes the data store file, one whole load and save at a time.
    /// </summary>
    internal static class DataStore
    {
        private static readonly object StoreLock = new object();

        internal static T Read<T>(string path, Func<XElement, T> read)
        {
            lock (StoreLock)
            {
                return read(XDocument.Load(path).Root);
            }
        }

        internal static void Update(string path, Action<XElement> update)
        {
            lock (StoreLock)
            {
                var document = XDocument.Load(path);
                update(document.Root);
                document.Save(path);
            }
        }

        /// <summary>The child of root with that name, created when missing.</summary>
        internal static XElement Section(XElement root, string name)
        {
            var section = root.Element(name);
            if (section == null)
            {
                section = new XElement(name);
                root.Add(section);
            }
            return section;
        }

        internal static string Timestamp(DateTime utc) => utc.ToString("o", CultureInfo.InvariantCulture);

        internal static DateTime ParseTimestamp(string value) =>
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : DateTime.MinValue;
    }

    /// <summary>
    /// Process-wide DAL settings; each is traced, through the DAL's log, when set.
    /// </summary>
    public static class DALRuntime
    {
        private static IFmaLog _log;
        private static string _serviceName;

        public static string ServiceName
        {
            get { return _serviceName; }
            set { _serviceName = value; _log?.TraceMsg($"DALRuntime: service name {value}"); }
        }

        public static bool LogConnectivityChangeToSplunk { get; set; }

        public static void SetLog(IFmaLog log)
        {
            _log = log;
        }

        public static void EnablePerformanceCounters(string category)
        {
            _log?.TraceMsg($"DALRuntime: performance counters in category {category}");
        }

        public static void SetSlowAccessWarningThresholds(int slowMs, int slowSdkMs)
        {
            _log?.TraceMsg($"DALRuntime: slow access thresholds {slowMs} ms, SDK {slowSdkMs} ms");
        }

        public static void NoteServiceDisconnected()
        {
            _log?.TraceMsg("DALRuntime: service disconnected from the data store");
        }
    }

    /// <summary>
    /// The DAL state of one site.
    /// </summary>
    public class DalContext : IDisposable
    {
        public bool DisableAllRetries { get; set; }

        public void Dispose()
        {
        }
    }

    [Serializable]
    public class DALReaperActionDeferredException : Exception
    {
    }

    /// <summary>
    /// Told by the DAL that connectivity is back.
    /// </summary>
    public interface IConnectivityAllClear
    {
    }
}

namespace Obrotro.Fma.Sdk.Utilities.Service
{
    public enum ServiceStatus
    {
        Ok,
        OptionalFeaturesMissing,
        MandatoryFeaturesMissing,
        NotInitialised,
        NotRegistered,
        NetworkUnreachable,
        NetworkFailure,
        ServerUnreachable,
        GenericDalError
    }
}

namespace Obrotro.Cds.DAL
{
    public static class BaseDAL
    {
        /// <summary>True when a data store is set.</summary>
        public static bool IsConnectionConfigured(VSC vsc) => ServiceSettings.Instance.DataStoreSettings != null;

        /// <summary>The data store's path.</summary>
        public static string GetDalConnection(VSC vsc, bool forSiteServices) => ServiceSettings.Instance.DataStoreSettings?.Path;
    }

    /// <summary>
    /// The schema features a site database holds.
    /// </summary>
    public class SchemaFeature
    {
        internal static readonly Guid BrokerSchemaId = new Guid("6a2e9f2c-1b7d-4c1e-9a53-0d1b7e4f2a10");
        internal static readonly Guid OpEventsV2Id = new Guid("e3c4b0d1-5f6a-4a8b-9c2d-7e1f0a3b4c5d");

        private readonly Guid[] _ids;

        public SchemaFeature(Guid[] ids)
        {
            _ids = ids;
        }

        public bool TP16188_OpEventsV2 => _ids.Contains(OpEventsV2Id);
    }
}

namespace Obrotro.Fma.Sdk.Dal.Probe
{
    /// <summary>
    /// Records in the data store the update packages found in a folder.
    /// </summary>
    public class SchemaProbeDAL : IDisposable
    {
        private readonly string _connection;
        private readonly IFmaLog _log;

        public SchemaProbeDAL(string connection, string prefix, DalContext context, IFmaLog log)
        {
            _connection = connection;
            _log = log;
        }

        public void DiscoverDbUpdates(string directory, string component, object filter, bool upload)
        {
            var files = Directory.GetFiles(directory).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToList();
            DataStore.Update(_connection, root =>
            {
                var packages = DataStore.Section(root, "UpdatePackages");
                foreach (var file in files)
                {
                    if (!packages.Elements("Package").Any(p => (string)p.Attribute("Component") == component && (string)p.Attribute("Name") == file))
                    {
                        _log.TraceMsg("SchemaProbeDAL: recording update package " + file);
                        packages.Add(new XElement("Package", new XAttribute("Component", component), new XAttribute("Name", file),
                            new XAttribute("Uploaded", upload ? DataStore.Timestamp(DateTime.UtcNow) : string.Empty)));
                    }
                }
            });
        }

        public void Dispose()
        {
        }
    }
}

namespace Obrotro.Cds.Controller.DAL
{
    /// <summary>One stored operational event.</summary>
    public class OpEventRecord
    {
        public long Uid { get; set; }
        public string Type { get; set; }
        public string Payload { get; set; }
    }

    public interface IControllerDAL
    {
        Guid ControllerUid { get; }
        IConnectivityAllClear ExternalAllClear { get; set; }
        void GetInterServiceSiteInfo(out Guid? siteUid, out string siteName, out Guid? zoneUid, out Guid[] preferredZones);
        void SetSiteInfo(string name);
        void RefreshNameCache();
        IList<OpEventRecord> GetOperationalEvents(int max);
        void DeleteOperationalEvents(long upToUid);
    }

    /// <summary>
    /// The controller's access to the data store; constructing it registers this controller.
    /// </summary>
    public class ControllerDAL : IControllerDAL
    {
        private readonly string _store;

        /// <summary>The controllers' DNS names by uid, as the last refresh found them.</summary>
        private Dictionary<Guid, string> _nameCache = new Dictionary<Guid, string>();

        public ControllerDAL(VSC vsc, string osType, string osVersion, Version version)
        {
            _store = BaseDAL.GetDalConnection(vsc, false);
            var uid = Guid.Empty;
            DataStore.Update(_store, root =>
            {
                var controllers = DataStore.Section(root, "Controllers");
                var me = controllers.Elements("Controller").FirstOrDefault(c => (string)c.Attribute("Sid") == ControllerDetails.ComputerSidText);
                if (me == null)
                {
                    me = new XElement("Controller", new XAttribute("Uid", Guid.NewGuid()), new XAttribute("Sid", ControllerDetails.ComputerSidText));
                    controllers.Add(me);
                }
                me.SetAttributeValue("Dns", ControllerDetails.ComputerDnsName);
                me.SetAttributeValue("OsType", osType);
                me.SetAttributeValue("OsVersion", osVersion);
                me.SetAttributeValue("Version", version);
                me.SetAttributeValue("LastHeartbeat", DataStore.Timestamp(DateTime.UtcNow));
                uid = (Guid)me.Attribute("Uid");
            });
            ControllerUid = uid;
            Log.TraceMsg("ControllerDAL: controller {0} registered in the data store", uid);
        }

        public Guid ControllerUid { get; }

        public IConnectivityAllClear ExternalAllClear { get; set; }

        public void GetInterServiceSiteInfo(out Guid? siteUid, out string siteName, out Guid? zoneUid, out Guid[] preferredZones)
        {
            var site = DataStore.Read(_store, root => root.Element("Site"));
            siteUid = Guid.TryParse((string)site?.Attribute("Uid"), out var uid) ? uid : (Guid?)null;
            siteName = (string)site?.Attribute("Name");
            zoneUid = null;
            preferredZones = Array.Empty<Guid>();
        }

        public void SetSiteInfo(string name)
        {
            DataStore.Update(_store, root => DataStore.Section(root, "Site").SetAttributeValue("Name", name));
        }

        public void RefreshNameCache()
        {
            _nameCache = DataStore.Read(_store, root => root.Elements("Controllers").Elements("Controller")
                .ToDictionary(c => (Guid)c.Attribute("Uid"), c => (string)c.Attribute("Dns")));
            Log.TraceMsg("ControllerDAL: name cache refreshed with {0} controllers: {1}", _nameCache.Count, string.Join(", ", _nameCache.Values));
        }

        public IList<OpEventRecord> GetOperationalEvents(int max)
        {
            return DataStore.Read(_store, root => root.Elements("OperationalEvents").Elements("Event")
                .Select(e => new OpEventRecord { Uid = (long)e.Attribute("Uid"), Type = (string)e.Attribute("Type"), Payload = e.Value })
                .OrderBy(e => e.Uid).Take(max).ToList());
        }

        public void DeleteOperationalEvents(long upToUid)
        {
            DataStore.Update(_store, root => root.Elements("OperationalEvents").Elements("Event").Where(e => (long)e.Attribute("Uid") <= upToUid).Remove());
        }
    }
}

namespace Obrotro.Broker.Admin.SDK
{
    /// <summary>The SDK service (its full name is the config's service name).</summary>
    public class BrokerAdminService
    {
    }

    /// <summary>The inter-service query service.</summary>
    public class BrokerAdminQuery
    {
    }

    /// <summary>The environment test service.</summary>
    public class BrokerEnvTests
    {
    }

    /// <summary>
    /// The broker SDK's view of the site database.
    /// </summary>
    public class BrokerSDKLogic
    {
        private readonly VSC _vsc;

        internal BrokerSDKLogic(VSC vsc)
        {
            _vsc = vsc;
        }

        /// <summary>
        /// Probes the data store: unreachable, not initialised (no SchemaFeatures), mandatory or
        /// optional features missing, or Ok; features gets the feature ids it holds.
        /// </summary>
        public static ServiceStatus ProbeDatabase(string connection, bool forUpgrade, DalContext context, object log, out Guid[] features, out object details)
        {
            features = Array.Empty<Guid>();
            details = null;
            XElement featuresElement;
            try
            {
                featuresElement = DataStore.Read(connection, root => root.Element("SchemaFeatures"));
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                Log.TraceErr("ProbeDatabase: data store {0} not reachable: {1}", connection, ex.Message);
                return ServiceStatus.ServerUnreachable;
            }

            if (featuresElement == null)
            {
                return ServiceStatus.NotInitialised;
            }

            features = featuresElement.Elements("Feature").Select(f => Guid.TryParse((string)f.Attribute("Id"), out var id) ? id : Guid.Empty).ToArray();
            if (!features.Contains(SchemaFeature.BrokerSchemaId))
            {
                return ServiceStatus.MandatoryFeaturesMissing;
            }
            return features.Contains(SchemaFeature.OpEventsV2Id) ? ServiceStatus.Ok : ServiceStatus.OptionalFeaturesMissing;
        }

        /// <summary>The configuration services listed in the data store.</summary>
        public IList<ServiceInstance> GetConfigurationServiceInstances()
        {
            return DataStore.Read(BaseDAL.GetDalConnection(_vsc, false), root => root.Elements("ConfigurationServices").Elements("Service")
                .Select(s => new ServiceInstance
                {
                    Address = (string)s.Attribute("Address"),
                    Binding = (string)s.Attribute("Binding") ?? "wcf_HTTP_kerb",
                    InterfaceType = (string)s.Attribute("InterfaceType") ?? "ConfigurationService",
                    Version = (int?)s.Attribute("Version") ?? 1
                }).ToList());
        }

        /// <summary>This controller's service instances, from its configured services.</summary>
        public void GetServiceInstance(out List<ServiceInstance> instances)
        {
            instances = _vsc.ControllerAccess.ServiceInstances.Select(s => new ServiceInstance
            {
                Address = s.Address,
                Binding = s.Binding,
                InterfaceType = s.InterfaceType,
                Version = s.Version
            }).ToList();
        }
    }
}
