// Stand-ins for the services the controller hosts and the event sources it raises: the broker,
// ticket store and hosting management components, the XML multiplexer, worker connections,
// licensing definitions, the WebSocket counters, the broker event log and the OS event-tracing
// provider (Obrotro.Cds.*, Obrotro.CDS.EventLog, Obrotro.OperationalEvents.Broker.v2). Each traces
// what it is asked to do; the components report ready as soon as they are started.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Obrotro.Broker.Admin.SDK;
using Obrotro.Cds.DAL;
using Obrotro.Cds.VirtualSites;
using Obrotro.Fma.Sdk.SiteServices;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.CDS.EventLog
{
    /// <summary>Tells of each event logged.</summary>
    public class EventLogManager
    {
        public event EventHandler<LogEventArgs> EventLogged;

        internal void Raise(LogEventArgs args) => EventLogged?.Invoke(this, args);
    }

    /// <summary>
    /// The broker's events: each is traced with its arguments and raised through EventLogged.
    /// </summary>
    public static class BrokerEvents
    {
        private static string _source = "Obrotro Broker Service";

        public static EventLogManager EventLogManager { get; } = new EventLogManager();

        public static void Initialize(string settingsRoot)
        {
            _source = LhcUtils.PerfMonCategory;
            Log.TraceMsg("BrokerEvents: initialised with settings {0}", settingsRoot);
        }

        public static void RaiseCdsEventControllerStarting() => Raise(1000, "Information", "ControllerStarting");
        public static void RaiseCdsEventControllerStarted() => Raise(1001, "Information", "ControllerStarted");
        public static void RaiseCdsEventControllerStopping() => Raise(1002, "Information", "ControllerStopping");
        public static void RaiseCdsEventControllerStopped() => Raise(1003, "Information", "ControllerStopped");
        public static void RaiseCdsEventControllerSdkStarted() => Raise(1004, "Information", "ControllerSdkStarted");
        public static void RaiseCdsEventControllerDatabaseStartupOk() => Raise(1005, "Information", "ControllerDatabaseStartupOk");
        public static void RaiseCdsEventControllerCannotStartException(string message, Type type) => Raise(1010, "Error", "ControllerCannotStartException", message, type);
        public static void RaiseCdsEventControllerStartupException(int retryMinutes, string message, Type type) => Raise(1011, "Error", "ControllerStartupException", retryMinutes, message, type);
        public static void RaiseCdsEventControllerDatabaseStartupException(string message, Type type) => Raise(1012, "Error", "ControllerDatabaseStartupException", message, type);
        public static void RaiseCdsEventSiteServiceManagerCreationFailed(string message, Type type) => Raise(1013, "Error", "SiteServiceManagerCreationFailed", message, type);
        public static void RaiseCdsEventControllerWrongUserAccount(string account) => Raise(1014, "Error", "ControllerWrongUserAccount", account);
        public static void RaiseCdsEventNoDatabaseConnectivity() => Raise(1020, "Error", "NoDatabaseConnectivity");
        public static void RaiseCdsEventDbMissingMandatoryFeature() => Raise(1021, "Error", "DbMissingMandatoryFeature");
        public static void RaiseCdsEventDbMissingOptionalFeature() => Raise(1022, "Warning", "DbMissingOptionalFeature");
        public static void RaiseCdsEventInvalidNumberOfConfigFileEndpoints() => Raise(1030, "Warning", "InvalidNumberOfConfigFileEndpoints");
        public static void RaiseCdsEventConfigFileSdkEndpointsMatch(string endpoints) => Raise(1031, "Warning", "ConfigFileSdkEndpointsMatch", endpoints);
        public static void RaiseCdsEventConfigFileNonSdkEndpointsDoNotMatch(string endpoints) => Raise(1032, "Warning", "ConfigFileNonSdkEndpointsDoNotMatch", endpoints);

        private static void Raise(int id, string level, string name, params object[] args)
        {
            var text = args.Length == 0 ? name : name + ": " + string.Join(", ", args);
            Log.TraceMsg("Broker event {0} ({1}): {2}", id, level, text);
            EventLogManager.Raise(new LogEventArgs(id, level, _source, text));
        }
    }
}

namespace Obrotro.OperationalEvents.Broker.v2
{
    /// <summary>One operational event.</summary>
    public class OpEvent
    {
        public string Payload { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// Stand-in for the OS event-tracing provider: each delivered event is written to the trace log.
    /// </summary>
    public static class BrokerEvents
    {
        public static void DeliverETWEvent(OpEvent opEvent)
        {
            Log.TraceMsg("ETW operational event delivered: {0} {1}", opEvent.Type, opEvent.Payload);
        }
    }
}

namespace Obrotro.Cds.XaXdProxy
{
    /// <summary>
    /// The WebSocket proxy's performance counters: a registry key under
    /// HKLM\registryRoot\WebSocketCounters per counter set.
    /// </summary>
    public static class WebSocketRegistryCounters
    {
        public static void Install(string registryRoot, string name)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(registryRoot + @"\WebSocketCounters\" + name))
            {
                key.SetValue("ActiveConnections", 0);
                key.SetValue("TotalConnections", 0);
            }
        }

        public static void Uninstall(string registryRoot, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(registryRoot + @"\WebSocketCounters", true))
            {
                key?.DeleteSubKeyTree(name, false);
            }
        }
    }
}

namespace Obrotro.Cds.Xms.Multiplexer
{
    public interface IXmlMultiplexer
    {
    }

    /// <summary>One XML service the multiplexer serves.</summary>
    public class XmlService
    {
        public string TargetAddress { get; set; }
        public string UrlSubstring { get; set; }
        public string InterfaceType { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Stand-in for the XML services multiplexer.
    /// </summary>
    public sealed class XmlMultiplexer : IXmlMultiplexer, IDisposable
    {
        public static IList<XmlService> XmlServices { get; } = new[]
        {
            new XmlService { TargetAddress = "localhost", UrlSubstring = "Obrotro/Xml/Broker", InterfaceType = "Broker", Version = 1 },
            new XmlService { TargetAddress = "localhost", UrlSubstring = "Obrotro/Xml/Sta", InterfaceType = "Sta", Version = 1 }
        };

        public event EventHandler<ComponentReadyEventArgs> NotifyReady;

        public static void Initialize() => Log.TraceMsg("XmlMultiplexer: initialised");

        public static void Terminate() => Log.TraceMsg("XmlMultiplexer: terminated");

        public static Uri BuildXmlServiceUri(bool https, string target, int port, string urlSubstring) =>
            new UriBuilder(https ? "https" : "http", target, port, urlSubstring.Trim('/') + "/").Uri;

        public void Start()
        {
            Log.TraceMsg("XmlMultiplexer: started");
            NotifyReady?.Invoke(this, new ComponentReadyEventArgs(true));
        }

        public void Stop() => Log.TraceMsg("XmlMultiplexer: stopped");

        public void Dispose()
        {
        }
    }
}

namespace Obrotro.Cds.Broker
{
    /// <summary>This controller's identity and hosting.</summary>
    public static class ControllerDetails
    {
        public static bool InContainer { get; set; }

        public static string ComputerSidText { get; private set; }

        public static string ComputerDnsName { get; private set; }

        public static void SetDetails(string sid, string dnsName)
        {
            ComputerSidText = sid;
            ComputerDnsName = dnsName;
            Log.TraceMsg("Controller identity: SID {0}, DNS name {1}", sid, dnsName);
        }
    }

    public static class CdeCdfModule
    {
        public static void Initialize() => Log.TraceMsg("CdeCdfModule: initialised");
    }

    public static class WorkerConnections
    {
        public static void Initialize() => Log.TraceMsg("WorkerConnections: initialised");

        public static void Closedown() => Log.TraceMsg("WorkerConnections: closed down");
    }

    /// <summary>
    /// The licensing cache lives in Obrotro/Broker/Cache/Licensing under the folder that the
    /// environment variable ProgramData names, else under the common application data.
    /// </summary>
    public static class LicensingDefinitions
    {
        public static string LicensingCacheLocation => Path.Combine(
            Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Obrotro", "Broker", "Cache", "Licensing");

        /// <summary>Creates the folder and restricts it to the service (traced; Mono has no ACLs).</summary>
        public static void SetPermissions(string path, bool inherit)
        {
            Directory.CreateDirectory(path);
            Log.TraceMsg("LicensingDefinitions: permissions set on {0}", path);
        }
    }

    /// <summary>A hosted component of one site.</summary>
    public abstract class SiteComponentStandIn : ISiteComponent
    {
        protected SiteComponentStandIn(VSC vsc)
        {
            Vsc = vsc;
        }

        public event EventHandler<ComponentReadyEventArgs> NotifyReady;

        protected VSC Vsc { get; }

        public virtual void Start()
        {
            Log.TraceMsg("{0}: started for site {1}", GetType().Name, Vsc.VirtualSiteId);
            NotifyReady?.Invoke(this, new ComponentReadyEventArgs(true));
        }

        public void Stop()
        {
            Log.TraceMsg("{0}: stopped", GetType().Name);
            NotifyReady?.Invoke(this, new ComponentReadyEventArgs(false));
        }

        public void Dispose() => Log.TraceMsg("{0}: disposed", GetType().Name);
    }

    /// <summary>Stand-in for the broker.</summary>
    public sealed class BrokerComponent : SiteComponentStandIn
    {
        private BrokerComponent(VSC vsc) : base(vsc)
        {
            SdkLogic = new BrokerSDKLogic(vsc);
        }

        public BrokerSDKLogic SdkLogic { get; }

        /// <summary>True while the data store probes as usable.</summary>
        public bool IsDBHealthy
        {
            get
            {
                var status = BrokerSDKLogic.ProbeDatabase(BaseDAL.GetDalConnection(Vsc, false), false, Vsc.DalContext, null, out _, out _);
                return status == ServiceStatus.Ok || status == ServiceStatus.OptionalFeaturesMissing;
            }
        }

        public static void Initialize() => Log.TraceMsg("BrokerComponent: initialised");

        public static void Terminate() => Log.TraceMsg("BrokerComponent: terminated");

        public static BrokerComponent AddSite(VSC vsc) => new BrokerComponent(vsc);

        public void StartSdk() => Log.TraceMsg("BrokerComponent: SDK started");

        public void StopSdk() => Log.TraceMsg("BrokerComponent: SDK stopped");

        public void StartLhc() => Log.TraceMsg("BrokerComponent: local host cache started");

        public void StopLhc() => Log.TraceMsg("BrokerComponent: local host cache stopped");

        public void InitialiseAdminServiceQuerySchema() => Log.TraceMsg("BrokerComponent: admin query schema initialised");
    }
}

namespace Obrotro.Cds.Broker.OperationalLogging
{
    /// <summary>The site's operational event logging.</summary>
    public sealed class OpEvents : IDisposable
    {
        public OpEvents(VSC vsc) => Log.TraceMsg("OpEvents: created for site {0}", vsc.VirtualSiteId);

        public void Dispose() => Log.TraceMsg("OpEvents: disposed");
    }
}

namespace Obrotro.Cds.TicketStore
{
    /// <summary>Stand-in for the ticket store.</summary>
    public sealed class TicketStoreComponent : Broker.SiteComponentStandIn
    {
        private TicketStoreComponent(VSC vsc) : base(vsc)
        {
        }

        public static void Initialize() => Log.TraceMsg("TicketStoreComponent: initialised");

        public static void Terminate() => Log.TraceMsg("TicketStoreComponent: terminated");

        public static ISiteComponent AddSite(VSC vsc) => new TicketStoreComponent(vsc);
    }
}

namespace Obrotro.Cds.HostingManagement
{
    /// <summary>Stand-in for hosting management, which offers one site service.</summary>
    public sealed class HostingManagementComponent : Broker.SiteComponentStandIn, ISiteServiceProvider
    {
        private HostingManagementComponent(VSC vsc) : base(vsc)
        {
        }

        public IEnumerable<ISiteServiceHandler> SiteServiceHandlers { get; } = new[] { new HostingMonitor() };

        public static void Initialize() => Log.TraceMsg("HostingManagementComponent: initialised");

        public static void Terminate() => Log.TraceMsg("HostingManagementComponent: terminated");

        public static ISiteComponent AddSite(VSC vsc) => new HostingManagementComponent(vsc);

        private sealed class HostingMonitor : ISiteServiceHandler
        {
            public string ServiceFamily => "HostingMonitor";

            public void LeaseAcquired(int serviceId) => Log.TraceMsg("HostingMonitor: lease acquired ({0})", serviceId);

            public void DoAction(int serviceId) => Log.TraceMsg("HostingMonitor: run ({0})", serviceId);

            public void LeaseLost(int serviceId) => Log.TraceMsg("HostingMonitor: lease lost ({0})", serviceId);
        }
    }
}
