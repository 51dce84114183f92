using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Dispatcher;
using System.ServiceProcess;
using System.Threading;
using Obrotro.Broker.Admin.SDK;
using Obrotro.CDS.EventLog;
using Obrotro.Cds.Broker;
using Obrotro.Cds.HostingManagement;
using Obrotro.Cds.Settings;
using Obrotro.Cds.TicketStore;
using Obrotro.Cds.VirtualSites;
using Obrotro.Cds.Xms;
using Obrotro.Cds.Xms.Multiplexer;
using Obrotro.Fma.Sdk.ActiveDirectory;
using Obrotro.Fma.Sdk.ActiveDirectory.Interfaces;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Registry;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Config;
using Obrotro.Fma.Sdk.Utilities.Serialization;

namespace Obrotro.Cds.CdsController
{
    /// <summary>
    ///     The CDS Controller Service (note that while we're rebadging from Project Broker as 'Controller'
    ///     the actual names in program code will stay as 'Broker').
    /// </summary>
    public class ControllerService : ServiceBase, IControllerExternalAccess
    {
        // Thread responsible for the main work of the service.
        private Thread _controllerManager;
        private FileBasedEventLogProvider _eventLogger;
        private System.ComponentModel.IContainer components;

        #region Static Properties

        internal static Version SvcVersion { get; private set; }

        internal static string SvcName { get; private set; }

        /// <summary>
        /// Shared by every instance and set only once; StopService closes it and sets it to null,
        /// so later reads of StopRequested would fail.
        /// </summary>
        internal static ManualResetEvent StopEvent { get; private set; } = new ManualResetEvent(false);

        /// <summary>
        /// Polls the event without blocking; true once Set has been called.
        /// </summary>
        internal static bool StopRequested
        {
            get { return StopEvent.WaitOne(0); }
        }

        internal static Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration.ServiceRegistration CloudRegistration { get; set; }

        #endregion

        public IXmlMultiplexer XmlServices
        {
            get { return SiteManager.XmlMultiplexer; }
        }

        public ControllerService()
        {
            Obrotro.Fma.Sdk.Platform.Abstractions.Register<ITimerFactory2>(() => new Win32TimerFactory());
            InitializeComponent();
            SvcVersion = Assembly.GetExecutingAssembly().GetName().Version;
            SvcName = LhcUtils.IsHaService ? "Obrotro High Availability Service" : "Obrotro Broker Service";

            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                // we don't want to tear the process down just because someone hasn't been diligent about
                // exception handling (who knows - may even be us!). So make sure all unhandled exceptions
                // are captured and reported.
                // Note that there are two other places where we try to catch exceptions - 
                // UnhandledWcfExceptionHandler which deals with WCF assync exceptions, and the permanent try-catch
                // in Main().
                var exception = args.ExceptionObject;
                // ServiceFailedException is thrown deliberately after its cause has already been
                // logged, so it is skipped here to avoid logging it twice.
                if (exception is ServiceFailedException == false) // we don't want to catch the exception that we throw!
                {
                    var isTerminating = args.IsTerminating ? ". The service will now terminate" : String.Empty;
                    Log.TraceErr("An unhandled exception was not caught in the {0}{1}: {2}", SvcName, isTerminating, exception);
                }
            };

            CanStop = true;
            CanShutdown = true;
        }

        // Start the Service
        protected override void OnStart(string[] args)
        {
            LogServiceStartStop("OnStart Called");

            DebugSupport.WaitForDebuggerAttached();

            // Checked before the try so that a missing config file raises
            // ServiceNotConfiguredException rather than being wrapped as ServiceFailedException.
            if (File.Exists(Assembly.GetEntryAssembly().Location + ".config") == false)
            {
                LogServiceStartStop("Stopped (no config file)");
                throw new ServiceNotConfiguredException();
            }

            try
            {
                // Start event logging
                BrokerEvents.Initialize(ControllerSettings.Registry);

                // The file-based event logger is only wired up for the HA service running as a
                // cloud connector; failures here are logged but do not block start-up.
                if (LhcUtils.IsHaService && LhcUtils.IsCloudConnector)
                {
                    try
                    {
                        _eventLogger = new FileBasedEventLogProvider();
                        BrokerEvents.EventLogManager.EventLogged += OnEventLogged;
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Exception initializing the FileBasedEventLogProvider {0}", e);
                    }
                }

                BrokerEvents.RaiseCdsEventControllerStarting();

                Program.CheckConfigFiles(false);
                if (!LhcUtils.IsHaService)
                {
                    // The STA id is set only on the broker service, never on the HA service.
                    ConfigHelper.SetStaId();
                }
                ExceptionHandler.AsynchronousThreadExceptionHandler = new UnhandledWcfExceptionHandler();

                // New thread for this manager
                _controllerManager = new Thread(ControllerManager)
                {
                    Name = "Controller Manager"
                };
                // OnStart returns once this thread has started; the remaining initialization
                // happens on it, so its failures surface through the UnhandledException handler
                // and not through the service control manager.
                _controllerManager.Start();

                LogServiceStartStop("OnStart Complete");
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception when starting Cds Controller: {0}", e);
                BrokerEvents.RaiseCdsEventControllerCannotStartException(e.Message, e.GetType());
                LogServiceStartStop("OnStart Failed");
                throw new ServiceFailedException(e);
            }
        }

        /// <summary>
        /// Allow external access (most likely from FMA service container) to the OnStart event
        /// </summary>
        public void StartInContainer(string[] args)
        {
            // Only allowed when hosted in a container, which cannot call the protected OnStart
            // itself.
            if (!ControllerDetails.InContainer)
            {
                throw new InvalidOperationException("StartInContainer: Illegal environment");
            }

            OnStart(args);
        }

        private void OnEventLogged(object sender, LogEventArgs logEventArgs)
        {
            try
            {
                _eventLogger.TraceEvent(logEventArgs);
            }
            catch (Exception e)
            {
                Log.TraceErr("OnEventLogged caught exception {0}", e);
            }            
        }

        // Stop the Service
        protected override void OnStop()
        {
            LogServiceStartStop("OnStop Called");

            BrokerEvents.RaiseCdsEventControllerStopping();
            StopService();
            BrokerEvents.RaiseCdsEventControllerStopped();

            LogServiceStartStop("OnStop Complete");
        }

        /// <summary>
        /// Allow external access (most likely from FMA service container) to the OnStop event
        /// </summary>
        public void StopInContainer()
        {
            // Same container-only rule as StartInContainer.
            if (!ControllerDetails.InContainer)
            {
                throw new InvalidOperationException("StopInContainer: Illegal environment");
            }
            OnStop();
        }

        // Shutdown the Service
        protected override void OnShutdown()
        {
            LogServiceStartStop("OnShutdown Called");

            BrokerEvents.RaiseCdsEventControllerStopping();
            StopService();
            BrokerEvents.RaiseCdsEventControllerStopped();

            LogServiceStartStop("OnShutdown Complete");
        }

        private void StopService()
        {
            Log.TraceEntryExit("StopService - entry");

            // Set returns false once StopEvent has been closed (it then throws, or is null here),
            // so only the first stop joins the manager thread and disposes the event; OnStop,
            // OnShutdown and Dispose can all reach this without repeating that work.
            if (StopEvent?.Set() ?? false)
            {
                // Join waits until ControllerManager has run TerminateService, so components are
                // shut down before the service reports stopped.
                _controllerManager?.Join();
                _controllerManager = null;
                StopEvent?.Close();
                StopEvent = null;
            }

            DALRuntime.NoteServiceDisconnected();
            components?.Dispose();
            components = null;

            Log.TraceEntryExit("StopService - exit");
        }

        private void ControllerManager()
        {
            // Many components simply exit if requested to do so, but despite his it represents a failure.
            // The failure exception is caught and logged by UnhandledException handler:
            //    i.e. if ControllerManager() exits, we declare failure.

            try
            {
                // If controller is not configured, that's not a failure, it's a "stop requested"
                if (ServiceNotConfigured())
                {
                    LogServiceStartStop("Stopped (minimal config only)");
                    return;
                }

                // Successful initialization doesn't mean we got to the main-loop, stop might have been requested
                // while we're initialising.  So that's not a failure either.
                if (!InitializeService())
                {
                    LogServiceStartStop("Stopped (stop during initialization)");
                    return;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Service initialization failed: {0}", e);
                BrokerEvents.RaiseCdsEventControllerCannotStartException(e.Message, e.GetType());
                LogServiceStartStop("Failed (Initialization)");
                throw new ServiceFailedException(e);
            }

            ManageSites();

            TerminateService();

            // Reaching here with no stop requested means site management ended by itself, which
            // counts as a runtime failure rather than a normal stop.
            if (!StopRequested)
            {
                LogServiceStartStop("Failed (Runtime)");
                // A ServiceFailedException thrown on this thread is excluded from logging by the
                // UnhandledException handler, so this path relies on the log line above.
                throw new ServiceFailedException(null);
            }

            LogServiceStartStop("Stopped");
        }

        private static bool ServiceNotConfigured()
        {
            // We distinguish between minimal configuration, and full configuration.  Whilst not 
            // fully configured, we won't let the controller start and we display a warning message.

            if (ConfigurationManager.AppSettings["MinimalConfigFile"] == null)
            {
                Log.TraceMsg("Controller configured, beginning start-up sequence");
                return false;
            }

            Log.TraceMsg("Warning: PIPC not run (minimal configuration)");
            Log.TraceMsg("Controller not configured, awaiting restart...");

            // We've got a controller that isn't fully configured.  We won't let it start until it is.
            StopEvent.WaitOne();   // wait for some external agency to rewrite the config file.

            Log.TraceMsg("Controller not configured, exiting.");
            return true;
        }

        private bool InitializeService()
        {
            // The controller must run as a NetworkService user in order to be able to identify
            // client connections.

            using (var identity = WindowsIdentity.GetCurrent())
            {
                // The NetworkService check is skipped inside a container, where the container
                // controls the account.
                if (ControllerDetails.InContainer == false)
                {
                    var principal = new WindowsPrincipal(identity);
                    var sidNetworkService = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

                    if (!principal.IsInRole(sidNetworkService))
                    {
                        BrokerEvents.RaiseCdsEventControllerWrongUserAccount(identity.Name);
                        // Thrown out of InitializeService and turned into ServiceFailedException
                        // by ControllerManager.
                        throw new ComponentFailException("Service must run under NetworkService account");
                    }
                }
            }

            // Internal initializations:

            // make it so that the thread pool will create more than the default number of worker threads
            int minWorkerThreads = -1;

            // A bad MinThreadPoolThreads setting is logged and ignored; if the read throws, the
            // logged value stays at -1.
            try
            {
                minWorkerThreads = ControllerSettings.MinThreadPoolThreads;
                ThreadPool.SetMinThreads(minWorkerThreads, minWorkerThreads);
            }
            catch (Exception e)
            {
                Log.TraceErr("ThreadPool.SetMinThreads({0}) failed: {1}", minWorkerThreads, e);
            }

            // minWorkerThreads is reused only for diagnostic logging of the current and maximum
            // pool sizes.
            try
            {
                ThreadPool.GetMinThreads(out minWorkerThreads, out var minCompletionPortThreads);
                Log.TraceMsg("ThreadPool.MinThreads = ({0}, {1})", minWorkerThreads, minCompletionPortThreads);
                ThreadPool.GetMaxThreads(out minWorkerThreads, out minCompletionPortThreads);
                Log.TraceMsg("ThreadPool.MaxThreads = ({0}, {1})", minWorkerThreads, minCompletionPortThreads);
            }
            catch
            {
                // ignore.
            }

            // GetControllerIdentity must finish before the components start, since
            // ControllerDetails supplies the SID and DNS name used later, for example by
            // VirtualSiteManager and GetAbsoluteUri.
            if (!GetControllerIdentity())
            {
                return false;
            }

            // Startup order; TerminateService stops these in reverse.
            WorkerConnections.Initialize();
            TicketStoreComponent.Initialize();
            HostingManagementComponent.Initialize();
            BrokerComponent.Initialize();
            XmlMultiplexer.Initialize();

            // Configure the DAL to log connectivity change events if we're running FMA, and 
            // set the DAL's notion of service name to that of the running service.
            DALRuntime.ServiceName = SvcName;
            DALRuntime.LogConnectivityChangeToSplunk = FmaEnv.IsCloud;

            if (CoreSettings.DisablePerformanceCounters == false)
            {
                DALRuntime.EnablePerformanceCounters(LhcUtils.PerfMonCategory);
                DALRuntime.SetSlowAccessWarningThresholds(
                    LoggingSettings.SlowDBAccessLogThresholdMs,
                    LoggingSettings.SlowSdkDBAccessLogThresholdMs);
            }

            VirtualSiteManager.Initialize(ControllerDetails.ComputerSidText, "ObrotroBrokerService", new VirtualSiteHost(this),  Cds.IsmLog.Instance);


            // Initialization is reported as successful only if no stop was requested while it ran.
            return !StopRequested;
        }

        // Main site managing method, will loop until service shutdown.
        // May throw an exception -- this is caught by the necessary thread handlers.
        private static void ManageSites()
        {
            try
            {
                VSC.Initialize();
                if (!SiteManager.Initialize())
                {
                    // Table connection failed - we must be shutting down
                    Log.TraceMsg("SiteManager::ManageSites(): Shutdown during initialization");
                    return;
                }

                VirtualSiteManager.Start();

                using (var siteManager = new SiteManager(VSC.TheOneTrueVsc))
                {
                    // The worker is joined straight away, so this thread waits for siteManager.Run
                    // to end before the site manager is disposed and terminated.
                    var worker = new Thread(siteManager.Run)
                    {
                        Name = "Site Manager [VSID:" + VSC.TheOneTrueVsc.VirtualSiteId + "]",
                        IsBackground = true
                    };

                    worker.Start();
                    worker.Join();
                }

                SiteManager.Terminate();
            }
            catch (Exception e)
            {
                Log.TraceErr("Controller exiting; site management failed: {0}", e);
                throw new ServiceFailedException(e);
            }
        }

        private static void TerminateService()
        {
            // Each of these may or may not have been initialized, so we catch 
            // any exceptions.  Plus let's stop them in reverse order of their
            // start up.
            ExecuteCatchAll("CloudRegistration.Dispose", () =>
            {
                CloudRegistration?.Dispose();
                CloudRegistration = null;
            });
            ExecuteCatchAll("VirtualSiteManager.Closedown", () => VirtualSiteManager.Closedown());
            ExecuteCatchAll("XmlMultiplexer.Terminate", () => XmlMultiplexer.Terminate());
            ExecuteCatchAll("BrokerComponent.Terminate", () => BrokerComponent.Terminate());
            ExecuteCatchAll("HostingManagementComponent.Terminate", () => HostingManagementComponent.Terminate());
            ExecuteCatchAll("TicketStoreComponent.Terminate", () => TicketStoreComponent.Terminate());
            ExecuteCatchAll("WorkerConnection.Closedown", () => WorkerConnections.Closedown());
        }

        private static bool GetControllerIdentity()
        {
            Log.TraceMsg("Obtaining controller's network identity...");

            while (true)
            {
                try
                {
                    var activeDirectory = ActiveDirectoryProvider.CreateInstance();
                    var sid = activeDirectory.FindThisComputerSid();
                    var fqdn = activeDirectory.FindAttributesForComputerSid(sid, null).Dns;

                    ControllerDetails.SetDetails(sid, fqdn);
                    return true;
                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed to get controller identity: {0}", e);
                }

                // Retries every 15 seconds until an identity is found; returns false only when
                // stop is signalled during the wait.
                if (StopEvent.WaitOne(15000))
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Swallows any exception and logs only its type and message, not the stack.
        /// </summary>
        internal static void ExecuteCatchAll(string name, Action action)
        {
            try
            {
                Log.TraceMsg("ExecuteCatchAll: Execute {0}()", name);
                action();
            }
            catch (Exception e)
            {
                Log.TraceMsg("ExecuteCatchAll: {0}(): Ignored exception: {1}: {2}", name , e.GetType(), e.Message);
            }
        }

        private static void LogServiceStartStop(string msg)
        {
            Log.TraceMsg("******* {0} ({1}): {2} ********", SvcName, SvcVersion, msg);
        }

        #region IControllerExternalAccess

        public string FirewallRuleName => ConfigHelper.FirewallRuleName;

        public int[] GetFirewallPorts() => ConfigHelper.FirewallPorts.Select(x => (int)x).ToArray();

        public ComponentUrl[] GetHttpUrls() => ConfigHelper.HttpUrls.ToArray();

        /// <summary>
        /// Gets the list of service instances contained in the config file.
        /// return is a readonly collection of configured service instances.
        /// </summary>
        public IList<ConfigServiceInfo> ServiceInstances
        {
            get
            {
                var services = new List<ConfigServiceInfo>();

                // VDA services are left out; each entry uses the first endpoint's binding, so a
                // service with no endpoints would throw here.
                services.AddRange(
                    ConfigHelper.Services.Where(s => ConfigHelper.IsVdaService(s) == false).Select(s => new ConfigServiceInfo
                    {
                        Address = GetAbsoluteUri(ConfigHelper.Address(s)),
                        Binding = GetObrotroBindingName(s.Endpoints[0].Binding),
                        InterfaceType = GetInterfaceType(s.Name),
                        Version = GetVersion(ConfigHelper.Address(s))
                    }));

                // Every XML service is listed twice, once for plain HTTP on XmlServicesPort and
                // once for HTTPS on XmlServicesSslPort.
                services.AddRange(XmlMultiplexer.XmlServices.Select(s => new ConfigServiceInfo
                {
                    Address = GetAbsoluteUri(XmlMultiplexer.BuildXmlServiceUri(false, s.TargetAddress, XmsSettings.XmlServicesPort, s.UrlSubstring)),
                    Binding = "XML_HTTP",
                    InterfaceType = string.Join(".", "XML", s.InterfaceType),
                    Version = s.Version
                }));

                services.AddRange(XmlMultiplexer.XmlServices.Select(s => new ConfigServiceInfo
                {
                    Address = GetAbsoluteUri(XmlMultiplexer.BuildXmlServiceUri(true, s.TargetAddress, XmsSettings.XmlServicesSslPort, s.UrlSubstring)),
                    Binding = "XML_HTTPS",
                    InterfaceType = string.Join(".", "XML.SSL", s.InterfaceType),
                    Version = s.Version
                }));

                return services;
            }
        }

        /// <summary>
        /// Converts HOST from IPv4/IPv6 loopback address to FQDN (for external use).
        /// </summary>
        /// <param name="address">Address that is possibly loopback (in which case we're going to convert it)</param>
        private static string GetAbsoluteUri(Uri address)
        {
            if (address.IsLoopback)
            {
                // NOTE: FQDN is only known when AD is up and running, but that is
                // always the case when we're here.
                address = new UriBuilder(address) { Host = ControllerDetails.ComputerDnsName }.Uri;
            }

            return address.AbsoluteUri;
        }

        private static string GetObrotroBindingName(string binding)
        {
            // Maps the WCF binding name to the customer facing binding name.

            if (binding.Equals("wsHttpBinding", StringComparison.OrdinalIgnoreCase))
            {
                return "wcf_HTTP_kerb";
            }

            return binding;
        }

        private static string GetInterfaceType(string serviceName)
        {
            if (serviceName == typeof(BrokerAdminService).FullName)
            {
                return "SDK";
            }
            
            if (serviceName == typeof(BrokerAdminQuery).FullName)
            {
                return "InterService";
            }

            if (serviceName == typeof(BrokerEnvTests).FullName)
            {
                return "EnvironmentTest";
            }

            // Service names not listed above get an empty interface type.
            return String.Empty;
        }

        private static int GetVersion(Uri address)
        {
            // Takes the last path segment, drops the slashes and its first character, and parses
            // the rest; for example ".../v2/" gives 2. Anything that does not parse, including a
            // null address or a root path, gives 1.
            if (address != null && int.TryParse(string.Concat(address.Segments.Last().Trim('/').Skip(1)), out int version))
            {
                return version;
            }

            return 1;
        }

        #endregion

        #region Components

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Dispose can run after OnStop, so StopService has to tolerate being called a
                    // second time.
                    StopService();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion
    }

    /// <summary>
    /// Signals a configuration error in the service.
    /// </summary>
    [Serializable]
    public class ServiceNotConfiguredException : Exception
    {
        public ServiceNotConfiguredException() : base(Strings.ServiceNotConfigured)
        {
        }
    }

    /// <summary>
    /// Signals an error in the service's initialization.
    /// </summary>
    [Serializable]
    public class ServiceFailedException : Exception
    {
        public ServiceFailedException(Exception ex = null) : base("Service failed due to internal error", ex)
        {
        }
    }
}
