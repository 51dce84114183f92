using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Obrotro.Broker.Admin.SDK;
using Obrotro.CDS.EventLog;
using Obrotro.Cds.Broker;
using Obrotro.Cds.Broker.OperationalLogging;
using Obrotro.Cds.Controller.DAL;
using Obrotro.Cds.DAL;
using Obrotro.Cds.HostingManagement;
using Obrotro.Cds.Settings;
using Obrotro.Cds.TicketStore;
using Obrotro.Cds.VirtualSites;
using Obrotro.Cds.Xms;
using Obrotro.Cds.Xms.Multiplexer;
using Obrotro.Fma.Sdk.ActiveDirectory;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Dal.Probe;
using Obrotro.Fma.Sdk.InterServiceManager.ServiceDiscovery;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration;
using Obrotro.Fma.Sdk.SiteServices;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.Cds.CdsController
{
    /// <summary>
    /// Manages the life cycle of the components that together provide a "site".
    /// </summary>
    /// <remarks>
    /// The components are started in the order they are declared in code.
    /// The requirements for successful site startup vary according to the component in question.
    /// When the site manager started, it attempts to start all of the site components in sequence.
    /// If any change to the SDK configuration cause a component to restart, all components are restarted.
    /// Configuration updates that require component restarts are typically those that are fundamental to
    /// all components. For example, the ZoneInfo is sued by all components, so whenever that changes they
    /// must all be restarted.
    /// The broker is an exception to this rule; it is possible to change only the database bootstrap
    /// information and cause just the broker components to be restarted, leaving the other components
    /// untouched.
    /// </remarks>
    public sealed class SiteManager : ISiteManager, IDisposable
    {
        private sealed class SiteComponent
        {
            internal string Name { get; }
            internal SiteComponentType Type { get; }
            internal ISiteComponent Component { get; }
            internal bool IsReady { get; set; }

            internal SiteComponent(string name, ISiteComponent component, SiteComponentType type)
            {
                Name = name;
                Type = type;
                Component = component;
            }

            internal bool HasDalDependency => Type == SiteComponentType.DalLazyDependent || Type == SiteComponentType.DalDependent;

            public override string ToString() => $"SiteComponent[{Name}({Type})]";
        }

        // Determines the types of sites, or modes of operation
        private enum SiteComponentType
        {
            // Indicates a component that depends on connection strings but can operate without
            // the broker schema in a database.
            DalIndependent,

            // Indicates a component that has some initial dependency on the broker schema in a database,
            // but either has no long-running dependency on it or starts up asynchronously.
            DalLazyDependent,

            // Indicates a component that has dependency on a valid database connection.
            DalDependent
        }

        //The site state machine enters the 'variable' states when network state changes:
        //  1. OpEventsInitialized [but not exceeded]
        //  2. DalIndependentComponentsStarted
        //  3. DalIndependentComponentsStartComplete
        //  4. DbConfigured
        //  5. DalStarted [but not exceeded]
        //  6. SiteServiceManagerCreated
        //  7. SiteJoined
        //  8. DalDependentComponentsStarted
        //  9. DalDependentComponentStartComplete
        // 10. SiteServiceManagerStarted [but not exceeded]
        //
        private enum SiteState
        {
            // The state machine is constructed in this state
            Inactive,

            // The DAL Independent state members are safe to read from this state onwards
            OpEventsInitialized,

            DalIndependentComponentsStarted,
            DalIndependentComponentsStartComplete,

            // (Connectivity to the database is established, and that the schema is of a compatible version
            // The DAL Dependent state members are safe to read from this state onwards
            DbConfigured,
            DalStarted,

            SiteServiceManagerCreated,

            // (A local Broker is registered with the controller)
            SiteJoined,

            DalDependentComponentsStarted,
            DalDependentComponentStartComplete,
            SiteServiceManagerStarted,

            // The site is running. This is the "normal operation" state.
            NormalOperation,
        }

        private const string XduFolder = "UpdateScripts";
        private static readonly SchemaFeature NoSchemaFeatures = new SchemaFeature(Array.Empty<Guid>());
        private readonly VSC _vsc;
        private readonly List<SiteComponent> _siteComponents;
        private BrokerComponent _broker;
        private readonly IFmaLog _log;
// ReSharper disable once InconsistentNaming
        private static XmlMultiplexer Multiplexer;
        private volatile bool _siteRestartRequested;
        private readonly WaitHandle[] _siteEvents;
        private AutoResetEvent _siteWakeupEvent = new AutoResetEvent(false);
        private readonly IRetryAlgorithm _wakeupAlgorithm;
        private int _timeToNextWakeup;
        private bool _dalLazyDependentComponentsStarted;
        private BootstrapStates _bootstrapState = BootstrapStates.NotConfigured;

        private static volatile bool XmlMultiplexerReady = false;

        internal static IXmlMultiplexer XmlMultiplexer => Multiplexer;

        internal static bool Initialize()
        {
            Log.TraceMsg("SiteManager::Initialize()");

            // Start the XML multiplexer, which is used for intra-site XML-RPC communication
            Log.TraceMsg("SiteManager::Initialize(): Starting XML multiplexer");

            XmlMultiplexerReady = false;
            Multiplexer = new XmlMultiplexer();
            Multiplexer.NotifyReady += XmlReady;
            Multiplexer.Start();

            // The stop event is polled every 100 ms so that a service stop during multiplexer
            // startup disposes it and returns false instead of waiting for ever.
            while(!XmlMultiplexerReady)
            {
                if(ControllerService.StopEvent.WaitOne(100))
                {
                    ControllerService.ExecuteCatchAll("XmlMultiplexer.Dispose", ()=>Multiplexer.Dispose());
                    return false;
                }
            }

            Log.TraceMsg("SiteManager::Initialize(): XML multiplexer started");

            Log.TraceMsg("SiteManager::Initialize(): Complete");
            return true;
        }

        private static void XmlReady(object sender, ComponentReadyEventArgs e)
        {
            XmlMultiplexerReady = true;
        }

        internal static void Terminate()
        {
            Log.TraceMsg("SiteManager::Terminate()");

            // Terminate the multiplexer
            var mplexer = Multiplexer;
            if(null != mplexer)
            {
                Log.TraceMsg("SiteManager::Terminate(): Stopping XML multiplexer");

                // The static field is cleared before Stop and Dispose, so readers of
                // XmlMultiplexer see null rather than an instance being torn down.
                Multiplexer = null;
                ControllerService.ExecuteCatchAll("XmlMultiplexer.Stop", ()=>mplexer.Stop());
                ControllerService.ExecuteCatchAll("XmlMultiplexer.Dispose", ()=>mplexer.Dispose());
            }
            Log.TraceMsg("SiteManager::Terminate(): Complete");
        }

        private SiteState State
        {
            get { return _siteState; }

            // Every real transition resets the retry algorithm, so each new stage starts again
            // from the shortest delay instead of the grown one.
            set
            {
                if(_siteState != value)
                {
                    _log.TraceMsg($"Site state transitioning: {_siteState} -> {value}");
                    _siteState = value;
                    _wakeupAlgorithm.Reset();
                }
            }
        }

        private SiteState _siteState = SiteState.Inactive;

        public BootstrapStates BootstrapState {
            get
            {
                return _bootstrapState;
            }
            private set
            {
                if (_bootstrapState != value)
                {
                    _log.TraceMsg($"Site bootstrap state transitioning: {_bootstrapState} -> {value}");
                    _bootstrapState = value;
                }
            }
        }

        public BootstrapStates EffectiveBootstrapState
        {
            get
            {
                var bs = _bootstrapState;

                // Any state above Disconnected is reported as Disconnected while the broker says
                // its database is unhealthy; a null broker (after Run exits) leaves the stored
                // state as is.
                if(bs > BootstrapStates.Disconnected)
                    if(_broker?.IsDBHealthy == false)
                        return BootstrapStates.Disconnected;

                return bs;
            }
        }

        public bool ControllerDalStillInUse => _siteState >= SiteState.DbConfigured;

        public ISiteServiceManager Ssm => _vsc.Ssm;

        public void SetSiteName(string name)
        {
            _vsc.ControllerDal?.SetSiteInfo(name);
        }

        internal SiteManager(VSC vsc)
        {
            _vsc = vsc;
// ReSharper disable once SuspiciousThisUsage
            _vsc.SiteManager = this;

            _log = BrokerControllerLog.ForSite(vsc.VirtualSiteId);

            _vsc.SchemaFeature = NoSchemaFeatures;

            var periodStartMs = ControllerSettings.ControllerStartupRetryPeriodStartMaxMs;
            var periodLimitMs = ControllerSettings.ControllerStartupRetryPeriodLimitMs;
            // Delays start between half and all of ControllerStartupRetryPeriodStartMaxMs and grow
            // by doubling up to the limit; for example a start of 2000 ms gives a first delay of
            // 1000-2000 ms.
            _wakeupAlgorithm = new SimpleBinaryExponentialRetryAlgorithm(
                periodStartMs / 2,
                periodStartMs,
                periodLimitMs);

            _siteEvents = new WaitHandle[] { ControllerService.StopEvent, _siteWakeupEvent };

            var ticketstore = TicketStoreComponent.AddSite(_vsc);
            var hostingMgmt = HostingManagementComponent.AddSite(_vsc);
            _broker = BrokerComponent.AddSite(_vsc);

            _siteComponents = new List<SiteComponent>
            {
                new SiteComponent("TicketStore", ticketstore, SiteComponentType.DalIndependent),
                new SiteComponent("Broker", _broker, SiteComponentType.DalLazyDependent),
                new SiteComponent("HostingManagement", hostingMgmt, SiteComponentType.DalDependent)
            };
            foreach(var sc in _siteComponents)
                sc.Component.NotifyReady += SiteComponentReady;

            // Start the broker's SDK layer now so non-configuration admin tasks can access broker objects
            _broker.StartSdk();

            // The LHC must be started before sites join
            _broker.StartLhc();


            BrokerEvents.RaiseCdsEventControllerSdkStarted();
        }

        private void SiteComponentReady(object sender, ComponentReadyEventArgs e)
        {
            // The component is matched by reference against the event sender; a sender that is not
            // one of the three registered components leaves c null and the next line throws.
            var c = _siteComponents.FirstOrDefault(o => ReferenceEquals(o.Component, sender));
            if(!c.IsReady && e.IsReady)
                _log.TraceMsg($"Component {c} now READY");
            c.IsReady = e.IsReady;
        }

        internal void Run()
        {
            while(true)
            {
                try
                {
                    if(State == SiteState.Inactive)
                    {
                        _vsc.ADProvider = ActiveDirectoryProvider.CreateInstance();

                        _vsc.FeatureToggles = new FeatureToggles();

                        // Start the DAL context
                        _vsc.DalContext = new DalContext();

                        // Database-independant object creation - these services can run regardless of whether the database is available
                        _vsc.CreateSiteObject(nameof(OpEvents), () => new OpEvents(_vsc));

                        State = SiteState.OpEventsInitialized;
                    }

                    // Once the DAL context exists, we can bootstrap our DAL enough to talk to the AC GetZoneInfo()
                    // Once we have ZoneInfo, we can start dependent Components.
                    if(State == SiteState.OpEventsInitialized)
                    {
                        // When no connection is configured the state stays OpEventsInitialized, so
                        // each retry checks the configuration again.
                        if(BaseDAL.IsConnectionConfigured(_vsc))
                        {
                            BootstrapState = BootstrapStates.Disconnected;
                            StartDalIndependentComponents();
                            // This is the only path that sets DalIndependentComponentsStarted; the
                            // broker is started here too, before any schema check.
                            StartDalLazyDependentComponents();
                        }
                        else
                        {
                            BootstrapState = BootstrapStates.NotConfigured;
                        }
                    }

                    // Now that DAL Independent components have begun initializing, we need to wait
                     // for those components to complete before attempting DB operations
                    if(State == SiteState.DalIndependentComponentsStarted && IsDalIndependentComponentStartComplete())
                    {
                        State = SiteState.DalIndependentComponentsStartComplete;
                    }

                    if(State == SiteState.DalIndependentComponentsStartComplete)
                    {
                        // We need to find out whether it is possible to communicate with the
                        // bootstrap database. If so, it is time to contact it and get site-specific
                        // settings. If not then we need to retry the connection later.
                        if(BaseDAL.IsConnectionConfigured(_vsc))
                        {
                            // Schema checks are repeated on every wakeup until the probe reports a
                            // usable schema; until then the state does not advance.
                            if(IsDatabaseSchemaUsable(_vsc))
                            {
                                State = SiteState.DbConfigured;
                                // This runs only after the state has moved to DbConfigured, so the
                                // probe must have succeeded first.
                                _broker.InitialiseAdminServiceQuerySchema();
                            }
                            else
                            {
                                BootstrapState = BootstrapStates.Disconnected;
                                DALRuntime.NoteServiceDisconnected();
                            }
                        }
                        else
                        {
                            BootstrapState = BootstrapStates.NotConfigured;
                        }
                    }

                    // Once the database bootstrap information has been supplied, we can attempt to
                    // get the site-specific settings. If this completes successfully then the
                    // SiteServiceManager can be started.
                    if(State == SiteState.DbConfigured)
                    {
                        try
                        {
                            ContactDatabase();
                        }
                        finally
                        {
                            // If ContactDatabase threw, the state is still DbConfigured here; the
                            // bootstrap state is marked Disconnected before the exception reaches
                            // the outer catch.
                            if(State != SiteState.DalStarted)
                            {
                                BootstrapState = BootstrapStates.Disconnected;
                            }
                        }
                    }

                    // Creation of the site services manager commences at this point; this VSC object would be passed to the activations and sessions manager
                    if(State == SiteState.DalStarted)
                        CreateSiteServiceManager();

                    // Attempt to join the site, if any IsmServer instances are configured
                    if(State == SiteState.SiteServiceManagerCreated)
                    {
                        try
                        {
                            if(JoinSite())
                            {
                                State = SiteState.SiteJoined;
                            }
                        }
                        finally
                        {
                            // Both a false return and an exception from JoinSite report
                            // HostMismatch.
                            if(State != SiteState.SiteJoined)
                            {
                                BootstrapState = BootstrapStates.HostMismatch;
                            }
                        }
                    }

                    // If we joined the site, start the remaining site components
                    if(State == SiteState.SiteJoined)
                        StartDalDependentComponents();

                    // .. wait for these components to finish starting up; some may depend on others
                    if(State == SiteState.DalDependentComponentsStarted && IsDalDependentComponentStartComplete())
                    {
                        State = SiteState.DalDependentComponentStartComplete;
                    }

                    // .. so the Site Services can now be assumed to be safe to access.
                    if(State == SiteState.DalDependentComponentStartComplete)
                        StartSiteServices();

                    if(State == SiteState.SiteServiceManagerStarted)
                    {
                        // Site startup completed
                        State = SiteState.NormalOperation;
                        BrokerEvents.RaiseCdsEventControllerStarted();
                    }
                }
                catch(Exception ex)
                {
                    _log.TraceErr($"Exception during site management: {ex}");

                   BrokerEvents.RaiseCdsEventControllerStartupException(
                       Math.Max(1, (int)Math.Round(TimeSpan.FromMilliseconds(_timeToNextWakeup).TotalMinutes)),
                       ex.Message,
                       ex.GetType());

                    // Any failure unwinds the site back to Inactive, so the next pass after the
                    // delay rebuilds everything from the start.
                    StopSite();
                }
                finally
                {
                    // This runs even after a failed pass, so once the site has joined, the
                    // reported bootstrap state follows registration rather than whichever earlier
                    // step last set it.
                    switch(State)
                    {
                        // CDS-112126 - In HA mode, or if the machine is registered, then startup has completed and it makes
                        // sense to begin issuing overt status information.
                        case SiteState.SiteJoined:
                        case SiteState.DalDependentComponentsStarted:
                        case SiteState.DalDependentComponentStartComplete:
                        case SiteState.SiteServiceManagerStarted:
                        case SiteState.NormalOperation:
                            // Without HA mode the state stays HostMismatch unless the ISM confirms
                            // this machine is registered; an exception from that check is logged
                            // and leaves HostMismatch.
                            var newBs = BootstrapStates.HostMismatch;
                            if(LhcUtils.IsHaService)
                            {
                                newBs = BootstrapStates.ControllerCommunicationOk;
                            }
                            else
                            {
                                try
                                {
                                    if(_vsc.Ism.IsThisMachineRegistered())
                                        newBs = BootstrapStates.ControllerCommunicationOk;
                                }
                                catch(Exception exp)
                                {
                                    _log.TraceErr($"Exception from IsThisMachineRegistered: {exp}");
                                }
                            }
                            BootstrapState = newBs;
                            break;
                    }
                }

                if(State == SiteState.NormalOperation)
                {
                    _timeToNextWakeup = ControllerSettings.ControllerStartupRetryPeriodLimitMs;
                    _log.TraceMsg($"Site state machine in normal operation; sleeping for {TimeSpan.FromMilliseconds(_timeToNextWakeup)}");
                }
                else
                {
                    _timeToNextWakeup = _wakeupAlgorithm.NextRetryTimeout(null);
                    _log.TraceMsg($"Site start sequence not complete ({State}); waiting to retry after {TimeSpan.FromMilliseconds(_timeToNextWakeup)}");
                }

                // WaitAny returns 0 only for the stop event, the first entry in _siteEvents; a
                // wakeup or restart signal (index 1) or a timeout (WaitTimeout) resumes the loop
                // instead of breaking it.
                var serviceStop = WaitHandle.WaitAny(_siteEvents, _timeToNextWakeup) == 0;

                _log.TraceMsg($"Site state machine resumes in state {State}, siteRestart={_siteRestartRequested}, serviceStop={serviceStop}");

                // service stop event
                if(serviceStop)
                {
                    _log.TraceMsg("Site stop triggered by service stop request...");
                    break;
                }

                // restart of site requested
                if(_siteRestartRequested)
                {
                    _siteRestartRequested = false;
                    StopSite();
                    _wakeupAlgorithm.Reset();
                }
            }

            // Stop the things....
            StopSite();

            ControllerService.ExecuteCatchAll(nameof(BrokerComponent.StopLhc), () => _broker.StopLhc());
            ControllerService.ExecuteCatchAll(nameof(BrokerComponent.StopSdk), () => _broker.StopSdk());

            foreach(var sc in _siteComponents.Reverse<SiteComponent>())
                ControllerService.ExecuteCatchAll($@"{sc.Name}.Dispose", () => sc.Component.Dispose());

            _broker = null;
        }

        private void StartDalIndependentComponents()
        {
            _log.TraceMsg("Starting DAL Independent components");

            foreach(var sc in _siteComponents.Where(o => o.Type == SiteComponentType.DalIndependent))
            {
                _log.TraceMsg($">>> Start({sc})");
                sc.IsReady = false;
                sc.Component.Start();
                _log.TraceMsg($"<<< Start({sc})");
            }

            _log.TraceMsg("DAL independent components started");
        }

        private void StartDalLazyDependentComponents()
        {
            _log.TraceMsg("Starting DAL Lazy Dependent components");

            // Initialize and start key site components
            foreach(var sc in _siteComponents.Where(o => o.Type == SiteComponentType.DalLazyDependent))
            {
                _log.TraceMsg($">>> Start({sc})");
                sc.IsReady = false;
                sc.Component.Start();
                _log.TraceMsg($"<<< Start({sc})");
            }
            _log.TraceMsg("DAL Lazy dependent components started");

            _dalLazyDependentComponentsStarted = true;
            State = SiteState.DalIndependentComponentsStarted;
        }

        private bool IsDalIndependentComponentStartComplete()
        {
            var unreadyComponent = _siteComponents.FirstOrDefault(o => o.Type == SiteComponentType.DalIndependent && !o.IsReady);
            if(null != unreadyComponent)
            {
                _log.TraceMsg($"Component {unreadyComponent.Component.GetType()} not ready");
                return false;
            }
            _log.TraceMsg("All DAL Independent components ready");
            return true;
        }


        /// <summary>
        /// Returns true only for Ok or OptionalFeaturesMissing; any exception is logged and counts
        /// as unusable, so the caller retries later.
        /// </summary>
        private bool IsDatabaseSchemaUsable(VSC vsc)
        {
            bool result = false;
            try
            {
                var dalConnection = BaseDAL.GetDalConnection(vsc, false);
                var probeResult = BrokerSDKLogic.ProbeDatabase(
                    dalConnection, false, vsc.DalContext, null, out var currentSchemaFeatures, out _);
                _log.TraceMsg($"IsDatabaseSchemaUsable: Probe.Result={probeResult}");

                // In the first switch, the connectivity failures return early without raising the
                // schema events; other statuses fall through to the event switch below.
                switch(probeResult)
                {
                    // These are all things that we cannot fix as the controller
                    case ServiceStatus.NetworkUnreachable:
                    case ServiceStatus.NetworkFailure:
                    case ServiceStatus.ServerUnreachable:
                    case ServiceStatus.GenericDalError:
                        _log.TraceErr($"IsDatabaseSchemaUsable: Could not connect to database, Probe.Result={probeResult}");
                        BrokerEvents.RaiseCdsEventNoDatabaseConnectivity();
                        return false;
                    case ServiceStatus.OptionalFeaturesMissing:
                    case ServiceStatus.MandatoryFeaturesMissing: // We don't want to be the ones to log this event, we do the upload below, but we don't expect AD to return this status to us
                    case ServiceStatus.NotRegistered:
                    case ServiceStatus.Ok:
                        // In HA mode update packages are never uploaded here; for other statuses
                        // the upload runs before usability is decided.
                        if(!LhcUtils.IsHaService)
                        {
                            _log.TraceMsg($"IsDatabaseSchemaUsable: Probe found {currentSchemaFeatures.Length} schema features:");
                            foreach(var id in currentSchemaFeatures)
                                _log.TraceMsg($"    Schema Feature: {id}");

                            _log.TraceMsg("IsDatabaseSchemaUsable: Find and upload any XDU packages...");
                            var dir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), XduFolder);
                            if(Directory.Exists(dir))
                            {
                                using (var schemaProbeDal = new SchemaProbeDAL(dalConnection, "chb_Config.chb_", vsc.DalContext, _log))
                                {
                                    schemaProbeDal.DiscoverDbUpdates(dir, "broker", null, true);
                                }
                            }
                            else
                            {
                                _log.TraceMsg($"IsDatabaseSchemaUsable: Warning: XDU directory {dir} not found");
                            }
                        }
                        break;
                }

                // Notes events that we raise
                switch(probeResult)
                {
                    case ServiceStatus.OptionalFeaturesMissing:
                        BrokerEvents.RaiseCdsEventDbMissingOptionalFeature();
                        result = true;
                        break;
                    case ServiceStatus.MandatoryFeaturesMissing:
                    // NotInitialised raises the mandatory-feature event but skips the package
                    // upload above.
                    case ServiceStatus.NotInitialised:
                    case ServiceStatus.NotRegistered:
                        BrokerEvents.RaiseCdsEventDbMissingMandatoryFeature();
                        break;
                    case ServiceStatus.Ok:
                        result = true;
                        break;
                }
                _log.TraceMsg($"IsDatabaseSchemaUsable: Probe.Result={probeResult} => Usable={result}");

                // We use the schema features because the probe said they're fine.
                if(result)
                    vsc.SchemaFeature = new SchemaFeature(currentSchemaFeatures);
            }
            catch(Exception ex)
            {
                _log.TraceMsg($"IsDatabaseSchemaUsable: Usable={result}, Exception={ex}");
            }
            return result;
        }


        private void ContactDatabase()
        {
            _log.TraceMsg("Starting Controller DAL");
            try
            {
                GetControllerOsTypeAndVersion(out var osType, out var osVersion);

                _vsc.CreateSiteObject("ControllerDal",
                                      () => new ControllerDAL(_vsc, osType, osVersion, ControllerService.SvcVersion));
                State = SiteState.DalStarted;
                _log.TraceMsg("DAL Started up successfully");

                BrokerEvents.RaiseCdsEventControllerDatabaseStartupOk();

            }
            catch (Exception ex)
            {
                BrokerEvents.RaiseCdsEventControllerDatabaseStartupException(ex.Message, ex.GetType());
                DALRuntime.NoteServiceDisconnected();

                // The outer catch in Run then calls StopSite, which unwinds the state from
                // DbConfigured.
                throw;  // rethrow to allow the Site Manager to execute from startup (from OnStart) appropriately.
            }
        }

        private void CreateSiteServiceManager()
        {
            // The Site Services Framework is a new bit of infrastructure that allows the provision of services to run when
            // the site is active, and to be performed exactly once independent of which controller is running them.

            // These services need to run when
            //    - the site is healthy (communicating with the database and
            //                                          registered with an interservices coordinator)

            // Control infrastructure describes a type of specialized service that exerts Active Control over the site. That is, it needs to maintain
            // an active role at all times so as to 'coordinate' site behaviour. Examples of these types of services include:

            //    - the AD event monitor - needs to maintain an active dialogue with AD.
            //    - the database cleanup service responsible for maintaining the Operational Event Logs - this asserts control over the database
            //    - the DNS name cache refresh
            //    - the exclusion list cache refresh - this service asserts control over the database, and also performs Exclusion Pattern resolution

            // Other services that run on the cloud, and need to cooperate with their siblings on other sites may hook into this layer later.

            try
            {
                _log.TraceMsg("Creating Site Services Manager");

                var ssmSettings = new FMASiteServiceSettings(
                    () => SiteServicesSettings.LeasePeriodSecs,
                    () => SiteServicesSettings.LeaseRefreshPollAfterFailoverSecs,
                    () => SiteServicesSettings.LeaseRefreshPollSecs,
                    () => SiteServicesSettings.MaxShutdownTimeSecs);

                ZoneData zoneData;
                if(LhcUtils.IsHaService) // MachineCatalogs RDS Support - CDSMXP-1287
                {
                    // In HA mode every zone lookup returns Guid.Empty.
                    zoneData = new ZoneData(() => Guid.Empty,
                                            () => Guid.Empty,
                                            controllerUid => Guid.Empty);
                }
                else
                {
                    zoneData = new ZoneData(() => _vsc.ZoneInfo.LocalZoneUid,
                                         () => _vsc.ZoneInfo.PrimaryZoneUid,
                                         controllerUid => _vsc.ZoneInfo.GetZoneForController(controllerUid));
                }

                // ReSharper disable once AccessToDisposedClosure
                var ssm = _vsc.CreateSiteObject<ISiteServiceManager>("Ssm",
                                                                     () => SiteServiceManager.Create(
                                                                                 _vsc.VirtualSiteId,
                                                                                 _vsc.ControllerDal.ControllerUid,
                                                                                 BaseDAL.GetDalConnection(_vsc, true),
                                                                                 "chb_Config.chb_",
                                                                                 zoneData,
                                                                                 _log,
                                                                                 ssmSettings,
                                                                                 _vsc.DalContext));

                // The cast assumes the created SSM also implements IConnectivityAllClear; if it
                // does not, this throws and the creation failure event is raised.
                _vsc.ControllerDal.ExternalAllClear = (IConnectivityAllClear) ssm;

                // Additional site services can be registered after this point

                State = SiteState.SiteServiceManagerCreated;
                _log.TraceMsg("SSM created");
            }
            catch(Exception ex)
            {
                BrokerEvents.RaiseCdsEventSiteServiceManagerCreationFailed(ex.Message, ex.GetType());
                throw;
            }
        }

        private bool JoinSite()
        {
            _log.TraceMsg("Checking site join status");

            // HA mode never contacts the ISM, so the join always counts as a success.
            if(LhcUtils.IsHaService)
            {
                _log.TraceMsg("Join site skipped for high-availability broker environment");
                return true;
            }

            // CDS needs to retrieve the site UID and (in multizone sites) a list of preferred zones.
            _vsc.ControllerDal.GetInterServiceSiteInfo(out var siteUid, out _, out _, out _);

            if(null != siteUid)
            {
                _log.TraceMsg($"Joined to site {siteUid}");

                // Get the list of configuration services (IsmServers) that the IsmClient should connect to
                var instances = _broker.SdkLogic.GetConfigurationServiceInstances();

                if(instances.Count > 0)
                {
                    try
                    {
                        var brokerInstances = new List<Fma.Sdk.InterServiceManager.Types.ServiceInstance>();
                        // The list built above is replaced by the out argument; the lambda below
                        // reads it when registration asks for instances.
                        _broker.SdkLogic.GetServiceInstance(out brokerInstances);
                        try
                        {
                            // Cloud registration is created at most once per process; later joins
                            // reuse the existing ControllerService.CloudRegistration.
                            if (VirtualSiteManager.Initialized && ServiceRegistration.IsFeatureEnabled() && ControllerService.CloudRegistration == null)
                            {
                                ControllerService.CloudRegistration = new ServiceRegistration(
                                    ServiceRegistryBackendFactory.GetBackend(),
                                    () =>  brokerInstances.ToArray(),
                                    VirtualSiteManager.GetVirtualSites);

                                ControllerService.CloudRegistration.Start();
                            }
                        }
                        catch (ArgumentNullException e)
                        {
                            _log.TraceErr($"ServiceRegistration did not initialized correctly. Error: {e}");
                        }
                        catch (ServiceRegistrationInternalErrorException ex)
                        {
                            _log.TraceErr($"ServiceRegistration did not initialized correctly. Error: {ex}");
                        }

                        var serviceInstanceProvider = IsmFactory.CreateServiceDiscovery(
                            _vsc.Ism,
                            instances);

                        _vsc.Ism.Initialize(siteUid.Value, serviceInstanceProvider );

                        return true;
                    }
                    catch(Exception ex)
                    {
                        _log.TraceMsg($"Error: Failed to initialise InterServiceManager, exception thrown: {ex}");
                        return false;
                    }
                }

                _log.TraceMsg("Warning: No configuration services configured");
                return false;
            }

            _log.TraceMsg("Warning: Broker Service is not a member of a site");
            return false;
        }


        private void StartDalDependentComponents()
        {
            _log.TraceMsg("Starting DAL Dependent components");

            // Alert the site subsystems that they are about to remake contact with the controller DAL
            _vsc.ControllerDalOk?.Invoke(this, null);

            foreach(var sc in _siteComponents.Where(o => o.Type == SiteComponentType.DalDependent))
            {
                _log.TraceMsg($">>> Start({sc})");
                sc.IsReady = false;
                sc.Component.Start();
                _log.TraceMsg($"<<< Start({sc})");
            }

            State = SiteState.DalDependentComponentsStarted;
            _log.TraceMsg("DAL Dependent components started");
        }

        private bool IsDalDependentComponentStartComplete()
        {
            // This also waits for the lazily dependent broker, not only DalDependent components,
            // so the site services start only once all DAL users are ready.
            var unreadyComponent = _siteComponents.FirstOrDefault(o => o.HasDalDependency && !o.IsReady);
            if(null != unreadyComponent)
            {
                _log.TraceMsg($"Component {unreadyComponent.Component.GetType()} not ready");
                return false;
            }
            _log.TraceMsg("All DAL Dependent components ready");
            return true;
        }

        private void StartSiteServices()
        {
            _log.TraceMsg("Starting Site Services");

            // When the components are started, it is likely that some of them will have registered an SSM handler
            var registrations = new List<ISiteServiceHandler>();
            registrations.AddRange(_siteComponents.Where(o => o.Component is ISiteServiceProvider)
                                                 .SelectMany(comp => ((ISiteServiceProvider)comp.Component).SiteServiceHandlers));

            // In MRP deployments, cache refreshes are generally unhelpful.
            if (!LhcUtils.IsHaService)
            {
                // Add the site services that this component might have
                registrations.Add(new ControllerNameCacheRefresh(_vsc.ControllerDal));
                registrations.Add(new SSMControllerReaper(_vsc));

                // The operational events service is added only if the probe reported the matching
                // schema feature.
                if(_vsc.SchemaFeature.TP16188_OpEventsV2)
                    registrations.Add(new OperationalEventsService(_vsc));
            }
            _log.TraceMsg($"Registering {registrations.Count} Site Services handlers");
            _vsc.Ssm.StartServices(registrations);

            State = SiteState.SiteServiceManagerStarted;
            _log.TraceMsg("Site Services started");
        }


        private void StopSite()
        {
            try
            {
                // Retries are disabled so DAL calls made during shutdown fail fast rather than
                // blocking the unwind.
                _vsc.DalContext.DisableAllRetries = true; // fail fast mode

                // If anything goes wrong during component shutdown, it should be logged but the site management shutdown should continue
                if(State == SiteState.NormalOperation)
                    State = SiteState.SiteServiceManagerStarted;

                if(State == SiteState.SiteServiceManagerStarted)
                {
                    ControllerService.ExecuteCatchAll("Ssm.StopServices", () => _vsc.Ssm.StopServices());
                    State = SiteState.DalDependentComponentStartComplete;   // immediately transition to next state
                }

                // Dispose of all dependent components that may be using SSM in their thread
                if(State == SiteState.DalDependentComponentStartComplete ||
                   State == SiteState.DalDependentComponentsStarted)
                {
                    StopComponents(SiteComponentType.DalDependent);
                    // The broker is stopped here after the dependent components; the flag stops it
                    // being stopped again further down.
                    StopDalLazyDependentComponents();

                    State = SiteState.SiteJoined;
                }

                // Stop the Inter Service Manager prior to deleting the VSC... it holds a reference to it
                if(State == SiteState.SiteJoined)
                {
                    ControllerService.ExecuteCatchAll("Ism.Terminate", () => _vsc.Ism.Terminate());
                    State = SiteState.SiteServiceManagerCreated;
                    BootstrapState = BootstrapStates.HostMismatch;
                }

                // Release the SSM now that we are returning to site state
                if(State == SiteState.SiteServiceManagerCreated)
                {
                    _vsc.DisposeSiteObject("Ssm");
                    State = SiteState.DalStarted;
                }

                if(State == SiteState.DalStarted)
                {
                    _vsc.DisposeSiteObject("ControllerDal");
                    DALRuntime.NoteServiceDisconnected();

                    State = SiteState.DbConfigured;
                    BootstrapState = BootstrapStates.Disconnected;
                }

                if(State == SiteState.DbConfigured)
                {
                    // Clear site features
                    _vsc.SchemaFeature = NoSchemaFeatures;
                    State = SiteState.DalIndependentComponentsStarted;
                }

                // Release the DAL Independent components (but not always the Broker)
                if(State == SiteState.DalIndependentComponentsStartComplete ||
                   State == SiteState.DalIndependentComponentsStarted)
                {
                    // Stop DAL Lazy Dependent components only when needed.
                    // Note that DAL Lazy Dependent components may be participating in a database transaction,
                    // and need to complete what they are doing cleanly if possible.
                    // On subsequent iterations, these components will be restarted when necessary.
                    StopDalLazyDependentComponents();

                    StopComponents(SiteComponentType.DalIndependent);
                    State = SiteState.OpEventsInitialized;
                }

                // Inactive with a DAL context left is a startup pass that failed before OpEventsInitialized
                if(State == SiteState.OpEventsInitialized || State == SiteState.Inactive)
                {
                    _vsc.DisposeSiteObject(nameof(OpEvents));
                    ControllerService.ExecuteCatchAll("DalContext.Dispose", () => _vsc.DalContext.Dispose());
                    _vsc.DalContext = null;
                    _vsc.FeatureToggles = null;
                    _vsc.ADProvider = null;

                    State = SiteState.Inactive;
                    BootstrapState = BootstrapStates.NotConfigured;
                }
            }
            catch(Exception ex)
            {
                _log.TraceErr($"Site shutdown failed in state {State}: {ex}");
            }
            finally
            {
                // Retries are switched back on only when the service is not stopping, so a restart
                // finds a working DAL.
                if(!ControllerService.StopRequested)
                {
                    // This must (and will) run last; no matter what goes wrong, DAL access must function and succeed from this point onwards
                    var dalContext = _vsc.DalContext;
                    if(dalContext != null)
                        dalContext.DisableAllRetries = false;
                }
            }

            _log.TraceMsg($"{nameof(SiteManager)}.{nameof(StopSite)} returned in state {State}");
        }

        private void StopDalLazyDependentComponents()
        {
            // The flag makes this idempotent, since two branches of StopSite can call it in one
            // unwind.
            if(_dalLazyDependentComponentsStarted)
            {
                StopComponents(SiteComponentType.DalLazyDependent);
                _dalLazyDependentComponentsStarted = false;
            }
        }

        private void StopComponents(SiteComponentType type)
        {
            // Components of a type stop in reverse of their start order.
            foreach(var sc in _siteComponents.Where(o => o.Type == type).Reverse<SiteComponent>())
            {
                _log.TraceMsg($">>> Stop({sc})");
                sc.Component.Stop();
                _log.TraceMsg($"<<< Stop({sc})");
            }
        }

        /// <inheritdoc />
        public void RestartSite()
        {
            // After Dispose the event is null and requests are ignored.
            if(_siteWakeupEvent == null)
            {
                return;
            }

            _log.TraceMsg("Site restart requested");
            // The flag is set before the event is signalled so the loop sees it as soon as it
            // wakes.
            _siteRestartRequested = true;
            _siteWakeupEvent.Set();
        }

        /// <inheritdoc />
        public void WakeUp()
        {
            if(_siteWakeupEvent == null)
            {
                return;
            }

            _log.TraceMsg("Site manager wakeup requested");
            _siteWakeupEvent.Set();
        }

        private static void GetControllerOsTypeAndVersion(out string osType, out string osVersion)
        {
            osType = OSVersionUtil.OSVersion;
            osVersion = OSVersionUtil.OSVersionNumber;
        }

        public void Dispose()
        {
            _siteWakeupEvent?.Dispose();
            _siteWakeupEvent = null;
        }
    }
}
