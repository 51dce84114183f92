namespace Obrotro.Cds.CdsController
{
    #region This file is linked in SDK, changes belong to FMA.
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Description;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;
    using System.Xml.XPath;

    using Obrotro.Cds.Broker;
    using Obrotro.Cds.Settings;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Config;

    internal static class Program
    {
        // Registry constants
        private const string CdsControllerRegistryRoot = @"Software\Obrotro\DesktopServer";

        /// <summary>
        /// SID of this Service to be used as the 'icacls' for configure URL ACLs
        /// S-1-5-80 identifies the S-Family of well-know SIDs corresponding to Service Isolated Account "NT Service\<Servicename>"
        /// Printed using command: sc showsid ObrotroHighAvailabilityService
        /// </summary>
        private const string HighAvailabilityServiceSid = "S-1-5-80-2239082609-3173139821-931140720-3785353364-1067142352";

        /// <summary>
        /// SecurityDescriptor of this Service to be used as the 'icacls' for configure URL ACLs. Contains the SID of this Service.
        /// </summary>
        private const string HighAvailabilityServiceSddl = @"D:(A;;GX;;;" + HighAvailabilityServiceSid + ")";

        /// <summary>
        /// SID of the Broker Service
        /// S-1-5-80 identifies the S-Family of well-know SIDs corresponding to Service Isolated Account "NT Service\<Servicename>"
        /// Printed using command: sc showsid ObrotroBrokerService
        /// </summary>
        private const string BrokerServiceSid = "S-1-5-80-4282727371-3156859977-1603884182-815231959-1553511488";

        private const string BrokerAppConfigName = "BrokerService.exe.config";

        private const string HAAppConfigName = "HighAvailabilityService.exe.config";

        /// <summary>
        /// HA P2P, used only if this is the HighAvailabilityService
        /// </summary>
        private const string HaP2pPath = "/Obrotro/CdsController/ISecondaryBrokerElection";
        private const int HaP2pPortNumber = 80;
        
        private static volatile bool WaitForDebugger = false;

        private static string BrokerServiceName = "ObrotroBrokerService"; // lives only during a single program execution
        private static string ServiceSddl = @"D:(A;;GX;;;" + BrokerServiceSid + ")"; // lives only during a single program execution
        private static ComponentUrl[] HighAvailabilityServiceUrls = null; // lives only during a single program execution

        private static string TracePrefix {get; set;}

        private static string ExeLocation
        {
            get
            {
                return System.Reflection.Assembly.GetEntryAssembly().Location;
            }
        }

        private static string ConfigLocation
        {
            get
            {
                return ExeLocation + ".config";
            }
        }

        #region Configure Service
        private static int Main(string[] args)
        {
            Fma.Sdk.Registry.DebugSupport.RegistryPath = CdsControllerRegistryRoot;
            Fma.Sdk.Registry.DebugSupport.WaitForDebuggerAttached();

            BrokerControllerLog.Initialize();

            // IsConfigurationNeeded must run before anything logs, because it also sets
            // TracePrefix, which every later trace line in the configure path uses.
            var (hostDetails, isConfigTask) = IsConfigurationNeeded(args);

            Log.TraceMsg(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
            Log.TraceMsg("BROKER [{0}] Main - Entry", hostDetails);

            CdeCdfModule.Initialize();

            // The HA service swaps the service name, the SDDL used for URL reservations and its
            // extra peer-to-peer URL before any install, uninstall or run step reads them. Moving
            // this after ConfigureControllerService would make the HA copy act on the broker's
            // name and SID.
            if (LhcUtils.IsHaService)
            {
                BrokerServiceName = "ObrotroHighAvailabilityService";
                ServiceSddl = HighAvailabilityServiceSddl;
                HighAvailabilityServiceUrls = new [] { new ComponentUrl(HaP2pPortNumber, HaP2pPath, false) };
            }

            ProgramAction serviceAction = ProgramAction.RunService;
            // A configuration run can still end in RunService when the -Run option is given. So
            // the service may start from an interactive or argument-carrying launch, which is the
            // container case.
            if (isConfigTask)
            {
                // Only configure, do not run the actual service
                serviceAction = ConfigureControllerService(args);

                // Communicate to the installer if the configurations are mismatched
                if (serviceAction == ProgramAction.ConfigureOnly)
                {
                    // The compatibility check only runs after a successful configure that did not
                    // ask to start the service. A failed run skips it, so a failure message is not
                    // followed by mismatch warnings.
                    CheckConfigFiles(isPipc: true);
                }
            }

            if (serviceAction == ProgramAction.RunService)
            {
                using (ControllerService service = new ControllerService())
                {
                    if (ControllerDetails.InContainer)
                    {
                        RunInContainer(service, args);
                    }
                    else
                    {
                        ServiceBase.Run(new[] { service });
                    }
                }
            }

            // Only a failed configuration gives a non-zero exit code. Show, usage, install,
            // uninstall and a normal service run all return 0.
            int returnValue = serviceAction == ProgramAction.Failed ? -1 : 0;
            Log.TraceMsg("BROKER [{0}] Main - Exit({1})", hostDetails, returnValue);
            Log.TraceMsg("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
            return returnValue;
        }

        private static void RunInContainer(ControllerService service, string[] args)
        {
            try
            {
                Console.WriteLine(Strings.ServiceStarting, BrokerServiceName);
                service.StartInContainer(args);
                
                Console.WriteLine(Strings.ServiceStopUsingCtrlC, BrokerServiceName);
                using (var stopEvent = new ManualResetEvent(false))
                {
                    // Setting e.Cancel stops Ctrl+C from ending the process at once, so
                    // StopInContainer below still gets to run. The empty catch covers a Set on an
                    // event that has already been disposed after WaitOne returned.
                    Console.CancelKeyPress += (s, e) => { e.Cancel = true; try { stopEvent.Set(); } catch { } };
                    // A timeout of -1 waits with no limit. This thread only wakes up from the
                    // Ctrl+C handler.
                    stopEvent.WaitOne(-1); // wait until Ctrl+C is pressed - or SIGKILL comes via the container host
                }

                Console.WriteLine(Strings.ServiceStopping, BrokerServiceName);
                service.StopInContainer();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(Strings.ServiceFailed, BrokerServiceName, ex);
            }
        }

        /// <summary>
        /// BrokerService.exe configuration when PIPC (Product Installation Package Configuration) and SDK configure tool are invoked
        /// Checks for command line arguments and performs configuration actions.
        /// </summary>
        /// <param name="args">command line arguments</param>
        private static ProgramAction ConfigureControllerService(string[] args)
        {
            // The default result is ConfigureOnly. Only the -Run option changes it to RunService,
            // and only an exception changes it to Failed.
            ProgramAction programAction = ProgramAction.ConfigureOnly;
            try
            {
                Log.TraceMsg("{0} Enter: Arguments: {1}", TracePrefix, string.Join(" ", args));

                CommandLineOptions options = new CommandLineOptions() {UsageHeader = Strings.PIPCUsageTextHeader, UsageOptionsHeader = null};
                var selectedOptions = new SelectedOptions();
                AddCommonOptions(options, selectedOptions);
                AddBrokerOptions(options, selectedOptions);
                // Container options are only registered when either environment flag is true.
                // Otherwise -Run and the other container switches are not known to the parser at
                // all.
                if (FmaEnv.IsCloud || FmaEnv.IsOnPrem)
                {
                    AddContainerOptions(options, selectedOptions);
                }

                options.Parse(args);

                // Set by the -Debug option. Nothing in this method clears the flag, so the loop
                // only ends when an attached debugger changes it.
                while (WaitForDebugger)
                {
                    System.Threading.Thread.Sleep(100);
                }

                // Write config and exit
                if (selectedOptions.ShowSettings)
                {
                    Console.WriteLine(NamedFormat(Strings.PIPCShowSettings, new {
                        SdkPort     = selectedOptions.SdkPort,
                        VdaPort     = selectedOptions.VdaPort,
                        XmlPort     = selectedOptions.XmlPort,
                        XmlTlsPort  = selectedOptions.XmlTlsPort,
                        LogFileName = selectedOptions.LogFileName
                    }));
                }
                else if (selectedOptions.ShowUsage)
                {
                    Console.WriteLine(options.UsageText());
                }
                else if (selectedOptions.RunService)
                {
                    programAction = ProgramAction.RunService;
                }
                else if (selectedOptions.InstallSettings)
                {
                    Install(options, selectedOptions);
                }
                else
                {
                    Uninstall(selectedOptions);
                }

                // ShowStatus defaults to true and is cleared only by -Quiet. A run that ended with
                // an exception never reaches this line.
                if (selectedOptions.ShowStatus)
                {
                    Console.WriteLine(Strings.PIPCCommandSuccessful);
                }
            }
            catch (Exception ex)
            {
                programAction = ProgramAction.Failed;
                Log.TraceErr("{0} Failed: {1}", TracePrefix, ex);
                Console.Error.WriteLine(InvariantFormat(Strings.PIPCErrorOccurred, ex.Message));
                if (ex.InnerException != null)
                {
                    Console.Error.WriteLine(InvariantFormat(Strings.PIPCErrorDetails, ex.InnerException.Message));
                }
            }
            finally
            {
                Log.TraceMsg("{0} Exits({1})", TracePrefix, programAction);
            }

            return programAction;
        }

        /// <summary>
        /// Determine if we are in a service orchestration and produce a hostname. Also
        /// determine if parameters suggest that we ought to be launching the full service
        /// rather than run a configuration task.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        private static (string hostDetails, bool isConfigTask) IsConfigurationNeeded(string[] args)
        {
            // Any interactive launch, or any launch with arguments, is treated as a configuration
            // task. The service control manager normally starts the service non-interactively with
            // no arguments.
            var isConfigTask = Environment.UserInteractive || args.Length != 0;
            var runAsService = !isConfigTask;

            // running in the cloud with an explicit -Run option overrides the external config mechanism
            if (FmaEnv.IsCloud && !runAsService)
            {
                // The -Run switch only matters in the cloud case. There it marks the run as a
                // service start for tracing, while isConfigTask stays true so Main still parses
                // the arguments.
                if (args.Any(s => s.Equals("-Run", StringComparison.OrdinalIgnoreCase)))
                {
                    runAsService = true;
                }
            }

            string hostDetails;
            if (runAsService)
            {
                hostDetails = LhcUtils.IsHaService ? "HA Service" : "Main Service";
                if (isConfigTask)
                {
                    // This is only reached for a cloud -Run launch, which is the one way both
                    // runAsService and isConfigTask are true.
                    hostDetails += " (Containerized)";
                }

                TracePrefix = "Broker.Configure: ";
            }
            else
            {
                hostDetails = "PIPC";
                TracePrefix = "Broker.PIPC: ";
            }

            return (hostDetails, isConfigTask);
        }

        private static void AddCommonOptions(CommandLineOptions options, SelectedOptions selectedOptions)
        {
            // Uninstall and Install set the same flag, so when both are given the last one
            // processed wins. ClearLogfile writes an empty name, which is different from null:
            // null leaves the setting alone in Install.
            options
            .Add("?|Help", () => selectedOptions.ShowUsage = true, Strings.PIPCUsageTextHelp)
            .Add("Show", () => selectedOptions.ShowSettings = true, Strings.PIPCUsageTextShow)
            .Add<string>("Logfile", "file", (string file) => selectedOptions.LogFileName = file, Strings.PIPCUsageTextLogfile)
            .Add("ClearLogfile", () => selectedOptions.LogFileName = String.Empty, Strings.PIPCUsageTextClearLogfile)
            .Add("ConfigureFirewall", () => selectedOptions.OpenFirewall = true, Strings.PIPCUsageTextFirewall)
            .Add<ushort>("SdkPort", "port", (ushort port) => selectedOptions.SdkPort = port, Strings.PIPCUsageTextSdkPort)
            .Add("Debug", () => WaitForDebugger = true)
            .Add("Uninstall", () => selectedOptions.InstallSettings = false, Strings.PIPCUsageTextUninstall)
            .Add("Upgrade", () => selectedOptions.Upgrade = true, Strings.PIPCUsageTextUpgrade)
            .Add("Quiet", () => selectedOptions.ShowStatus = false, Strings.PIPCUsageTextQuiet)
            .Add("Install", () => selectedOptions.InstallSettings = true, Strings.PIPCUsageTextInstall);
        }

        private static void AddBrokerOptions(CommandLineOptions options, SelectedOptions selectedOptions)
        {
            // moveAfterOption only places these options after the named one in the usage text. The
            // old WiPort and WiSslPort names write the same fields but have no help text.
            options
            .Add<ushort>("VdaPort", "port", (ushort port) => selectedOptions.VdaPort = port, Strings.PIPCUsageTextVdaPort, moveAfterOption: "SdkPort")
            .Add<ushort>("StoreFrontPort", "port", (ushort port) => selectedOptions.XmlPort = port, Strings.PIPCUsageTextStoreFrontPort, moveAfterOption: "VdaPort")
            .Add<ushort>("StoreFrontTlsPort", "port", (ushort port) => selectedOptions.XmlTlsPort = port, Strings.PIPCUsageTextStoreFrontTlsPort, moveAfterOption: "StoreFrontPort")

            // Deprecated names for backwards compatibility
            .Add<ushort>("WiPort", "port", (ushort port) => selectedOptions.XmlPort = port)
            .Add<ushort>("WiSslPort", "port", (ushort port) => selectedOptions.XmlTlsPort = port);
        }

        private static void AddContainerOptions(CommandLineOptions options, SelectedOptions selectedOptions)
        {
            var fmaSettings = Fma.Sdk.ServiceCommon.Settings.ServiceSettings.Instance;
            options
            .Add<string>("IsmType", "type", (string type) =>
                {
                    Console.WriteLine("Warning: -IsmType parameter not yet implemented");
                    fmaSettings.IsmType = (Fma.Sdk.InterServiceManager.Types.InterServiceManagerType)Enum.Parse(typeof(Fma.Sdk.InterServiceManager.Types.InterServiceManagerType), type, ignoreCase: true);
                }, Strings.PIPCUsageTextServiceType)
            .Add<string>("DataStore", "setting", (string setting) => { fmaSettings.DataStoreSettings = Fma.Sdk.ServiceCommon.Settings.DataStoreSettings.Parse(setting); })
            .Add<string>("SvcRegistry", "setting", (string setting) => { fmaSettings.ServiceRegistrySettings.AddRange(Fma.Sdk.ServiceCommon.Settings.ServiceRegistrationSettingsFactory.Parse(setting)); fmaSettings.ServiceDiscoverySettings.AddRange(fmaSettings.ServiceRegistrySettings); })
            .Add<string>("SvcDiscovery", "setting", (string setting) => fmaSettings.ServiceDiscoverySettings.AddRange(Fma.Sdk.ServiceCommon.Settings.ServiceDiscoverySettingsFactory.Parse(setting)))
            .Add<string>("CCTrust", "setting", (string setting) =>
                {
                    Console.WriteLine("Warning: -CCTrust parameter not yet implemented");
                    fmaSettings.ObrotroCloudTrustSettings = Fma.Sdk.ServiceCommon.Settings.ObrotroCloudTrustSettings.Parse(setting);
                })
            .Add<string>("VirtualSiteRegistry", "setting", (string setting) => { fmaSettings.VirtualSiteRegistrySettings = Fma.Sdk.ServiceCommon.Settings.VirtualSiteRegistrySettings.Parse(setting); fmaSettings.VirtualSiteProviderType = Fma.Sdk.ServiceCommon.VirtualSiteProvider.VirtualSiteProviderType.Registry; })
            .Add<string>("VirtualSiteProviderType", "type", (string type) => { Fma.Sdk.ServiceCommon.VirtualSiteProvider.VirtualSiteProviderType t; if (Enum.TryParse<Fma.Sdk.ServiceCommon.VirtualSiteProvider.VirtualSiteProviderType>(type, ignoreCase: true, out t)) fmaSettings.VirtualSiteProviderType = t; })
            .Add<string>("VirtualSiteManagerMode", "mode", (string mode) => { Fma.Sdk.ServiceCommon.VirtualSiteManagerMode m; if (Enum.TryParse<Fma.Sdk.ServiceCommon.VirtualSiteManagerMode>(mode, ignoreCase: true, out m)) fmaSettings.VirtualSiteManagerMode = m; })
            .Add("AllowSiteAutoEnrollment", () => fmaSettings.SiteAutoEnrollmentEnabled = true)
            .Add<ushort>("Port", "port", (ushort port) => { Console.WriteLine("Warning: -Port parameter not yet implemented"); fmaSettings.Port = port; })
            .Add<string>("HostAddress", "address", (string address) => { Console.WriteLine("Warning: -HostAddress parameter not yet implemented"); fmaSettings.HostAddress = address; })
            .Add("Run", () => { ControllerDetails.InContainer = true; selectedOptions.RunService = true; }, Strings.PIPCUsageTextRun);
        }

        /// <summary>
        /// Install action.  Given site environment, updates the app.config and sets service port parameters.
        /// </summary>
        /// <param name="options">Parsed command line options</param>
        /// <param name="selectedOptions">Selected options</param>
        private static void Install(CommandLineOptions options, SelectedOptions selectedOptions)
        {
            bool upgrade = selectedOptions.Upgrade;

            // The app config has to be rebuilt or merged before anything below reads ConfigHelper
            // or ConfigurationManager values from it.
            UpgradeAppConfig(upgrade);

            // We have changed the Appconfig
            ConfigHelper.InvalidateServiceConfiguration();

            RegistryHelper.SetLicensingOOBGPStartTime(upgrade);

            ConfigFileEditor cfe = new ConfigFileEditor(ExeLocation);
            // A port not given on the command line is read again here, after the upgrade. The
            // SelectedOptions defaults were read before the config was merged and may be out of
            // date.
            if (!options.Present("SdkPort"))
            {
                selectedOptions.SdkPort = ConfigHelper.SdkPort;
            }

            if (!options.Present("VdaPort"))
            {
                selectedOptions.VdaPort = ConfigHelper.VdaPort;
            }

            // Due to the singular definition of endpoint binding for common and InterBroker services (the address needs to be set for each services)
            ConfigHelper.Services.Where(s => s.Name != "Obrotro.Cds.Broker.SecondaryBrokerControl").ToList().ForEach(s => cfe.UpdateServiceEndpointAddressPortNumber(s.Name, ConfigHelper.IsVdaService(s) ? selectedOptions.VdaPort : selectedOptions.SdkPort)); 

            // Null means no logfile option was given, so the setting is left unchanged. An empty
            // string from ClearLogfile is still written.
            if (selectedOptions.LogFileName != null)
            {
                cfe.SetAppSetting("LogFileName", selectedOptions.LogFileName);
            }

            cfe.Save();

            //
            // setup service to respond to the right HTTP URLs
            //
            ConfigHelper.InvalidateServiceConfiguration();
            ConfigHelper.SetStaId();
            ConfigHelper.SetXmlServicePorts(selectedOptions.XmlPort, selectedOptions.XmlTlsPort);

            // Each ReserveUrls call catches and reports its own failure, so one failed reservation
            // does not stop the later ones or the service restart.
            ReserveUrls(ConfigHelper.HttpUrls);

            if (LhcUtils.IsHaService)
            {
                ReserveUrls(HighAvailabilityServiceUrls);
            }

            XaXdProxy.WebSocketRegistryCounters.Install(CdsControllerRegistryRoot, "Clients");
            // The section is refreshed after each counter install so the WebSocket URL below is
            // read from the file as it is now on disk.
            ConfigurationManager.RefreshSection("appSettings");
            var uri = new Uri((ConfigurationManager.AppSettings["WebSocket.Url"] ?? "http://+:80/Obrotro/XaXdProxy/").Replace("//+:", "//localhost:")); // WebSocket.Url can be in different formats. We just have to configure the URL.
            ReserveUrls(new[] { new ComponentUrl((ushort)uri.Port, uri.LocalPath.TrimEnd('/'), uri.Scheme == "https") });

            XaXdProxy.WebSocketRegistryCounters.Install(CdsControllerRegistryRoot, "Peers");
            ConfigurationManager.RefreshSection("appSettings");
            // The same defaulting and parsing as the client WebSocket URL, here for the
            // inter-broker endpoint.
            var uriInterBroker = new Uri((ConfigurationManager.AppSettings["WebSocket.InterBroker.Url"] ?? "http://+:80/Obrotro/InterBroker/v1/").Replace("//+:", "//localhost:")); // WebSocket.InterBroker.Url can be in different formats. We just have to configure the URL.
            ReserveUrls(new[] { new ComponentUrl((ushort)uriInterBroker.Port, uriInterBroker.LocalPath.TrimEnd('/'), uriInterBroker.Scheme == "https") });

            // Only PlatformNotSupportedException is caught. Any other firewall error goes up to
            // ConfigureControllerService, the install ends as Failed, and the service is not
            // restarted.
            if (selectedOptions.OpenFirewall)
            {
                try
                {
                    Firewall.SetPortExclusions(ConfigHelper.FirewallRuleName, ConfigHelper.FirewallPorts);
                }
                catch (PlatformNotSupportedException)
                {
                    System.Console.Error.WriteLine("Unable to set firewall exclusions on this OS");
                }
            }

            // Invalidate the licensing cache (on upgrade).
            if (upgrade)
            {
                // This runs only on upgrade and comes before the restart, so the service starts up
                // against the changed cache location.
                LicensingDefinitions.SetPermissions(LicensingDefinitions.LicensingCacheLocation, false);
            }

            // This always restarts the service. A start that fails or times out throws, and the
            // install is reported as Failed.
            StopStartService(BrokerServiceName, true, selectedOptions.ShowStatus);
        }

        /// <summary>
        /// Uninstall operation.  Given site environment, removes HTTP URLs and other installation artifacts.
        /// </summary>
        /// <param name="selectedOptions">Selected Command Line Options</param>
        private static void Uninstall(SelectedOptions selectedOptions)
        {
            // The service is stopped first so that it no longer holds the config file, URLs or
            // registry keys that are removed below.
            StopStartService(BrokerServiceName, false, selectedOptions.ShowStatus);

            // The config file is deleted but this process has already loaded its settings. The
            // WebSocket URLs below still come from the values loaded earlier, or from the
            // defaults.
            File.Delete(ConfigLocation);

            RemoveUrls(ConfigHelper.HttpUrls);
            if (LhcUtils.IsHaService)
            {
                RemoveUrls(HighAvailabilityServiceUrls);
            }

            XaXdProxy.WebSocketRegistryCounters.Uninstall(CdsControllerRegistryRoot, "Clients");

            // This has to be parsed the same way as in Install, so the reservation removed matches
            // the one that was made.
            var uri = new Uri((ConfigurationManager.AppSettings["WebSocket.Url"] ?? "http://+:80/Obrotro/XaXdProxy/").Replace("//+:", "//localhost:")); // WebSocket.Url can be in different formats. We just have to configure the URL.
            RemoveUrls(new[] { new ComponentUrl((ushort)uri.Port, uri.LocalPath.TrimEnd('/'), uri.Scheme == "https") });

            XaXdProxy.WebSocketRegistryCounters.Uninstall(CdsControllerRegistryRoot, "Peers");
            var uriInterBroker = new Uri((ConfigurationManager.AppSettings["WebSocket.InterBroker.Url"] ?? "http://+:80/Obrotro/InterBroker/v1/").Replace("//+:", "//localhost:")); // WebSocket.InterBroker.Url can be in different formats. We just have to configure the URL.
            RemoveUrls(new[] { new ComponentUrl((ushort)uriInterBroker.Port, uriInterBroker.LocalPath.TrimEnd('/'), uriInterBroker.Scheme == "https") });

            // Errors are ignored so that a sync folder that is missing or locked does not stop the
            // rest of the cleanup.
            try // may not be enabled on this system
            {
                var syncDirectoryLocation = Environment.ExpandEnvironmentVariables(ConnectionLeasingSettings.SyncLocation);
                if (Directory.Exists(syncDirectoryLocation))
                {
                    Directory.Delete(syncDirectoryLocation, true);
                }
            }
            catch
            {
            }
            
            // Each root has its whole subtree deleted, then the root itself is removed if it is
            // now empty. The order matters: a key that still has subkeys is not empty.
            RegistryHelper.RegistryDeleteKeyTree(ConfigHelper.RegistrySettingsRoot);
            RegistryHelper.RegistryDeleteKeyIfEmpty(ConfigHelper.RegistrySettingsRoot, true);

            RegistryHelper.RegistryDeleteKeyTree(ConfigHelper.RegistryStateRoot);
            RegistryHelper.RegistryDeleteKeyIfEmpty(ConfigHelper.RegistryStateRoot, true);

            RegistryHelper.RegistryDeleteLicensingKeys();

            try // may not be available on this OS!
            {
                Firewall.RemovePortExclusions(Strings.FirewallName);
            }
            catch (PlatformNotSupportedException)
            {
            }
            catch (Exception ex)
            {
                // This only reports other firewall errors. Uninstall goes on, so the licensing
                // cleanup below still runs.
                System.Console.Error.WriteLine(InvariantFormat(Strings.PIPCFailedToRemoveFirewall, ex.Message));
                if (ex.InnerException != null)
                {
                    System.Console.Error.WriteLine(InvariantFormat(Strings.PIPCErrorDetails, ex.InnerException.Message));
                }
            }

            // Remove licensing cache (on uninstall).
            try // may not have creation rights for Obrotro\Broker folder or folder may not exist
            {
                var licenseCacheLocation = LicensingDefinitions.LicensingCacheLocation;
                if (Directory.Exists(licenseCacheLocation))
                {
                    Directory.Delete(licenseCacheLocation, true);
                }
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Checks if the important parameters in the configuration files of the broker and HA services are matching.
        /// </summary>
        /// <param name="isPipc">True if check is intended to run during product installation (PIPC).</param>
        internal static void CheckConfigFiles(bool isPipc)
        {
            Log.TraceMsg("Checking service config files for compatibility...");
            try
            {
                List<string> matchingEpWarnings, nonMatchingEpWarnings;
                bool matchingNumEp;
                CheckConfigFiles(out matchingEpWarnings, out nonMatchingEpWarnings, out matchingNumEp);
                // The same three checks are reported in one of two ways: as red console warnings
                // during installation, or as event-log events when run from the service.
                if (!matchingNumEp)
                {
                    if (isPipc)
                    {
                        WriteWarning(ConsoleColor.Red, Strings.AppConfigWrongEndpointCount, BrokerAppConfigName, HAAppConfigName);
                    }
                    else
                    {
                        CDS.EventLog.BrokerEvents.RaiseCdsEventInvalidNumberOfConfigFileEndpoints();
                    }
                }

                if (matchingEpWarnings.Any())
                {
                    string msg = string.Join(";", matchingEpWarnings);
                    if (isPipc)
                    {
                        WriteWarning(ConsoleColor.Red, Strings.AppConfigEndpointsMustDiffer, BrokerAppConfigName, HAAppConfigName, msg);
                    }
                    else
                    {
                        CDS.EventLog.BrokerEvents.RaiseCdsEventConfigFileSdkEndpointsMatch(msg);
                    }
                }

                if (nonMatchingEpWarnings.Any())
                {
                    string msg = string.Join(";", nonMatchingEpWarnings);
                    if (isPipc)
                    {
                        WriteWarning(ConsoleColor.Red, Strings.AppConfigEndpointsMustMatch, BrokerAppConfigName, HAAppConfigName, msg);
                    }
                    else
                    {
                        CDS.EventLog.BrokerEvents.RaiseCdsEventConfigFileNonSdkEndpointsDoNotMatch(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error is only traced. Mismatches are warnings and never stop
                // installation or the service.
                Log.TraceErr("Error while checking config files compatibility: {0}", ex);
            }

            Log.TraceMsg("Service config files compatibility check complete");
        }
        
        /// <summary>
        /// Writes a line to the standard output with custom colors.
        /// </summary>
        /// <param name="temporaryForeground">Color for the line.</param>
        /// <param name="format">String format.</param>
        /// <param name="args">Optional parameters.</param>
        private static void WriteWarning(ConsoleColor temporaryForeground, string format, params Object[] args)
        {
            ConsoleColor origConsoleColor = Console.ForegroundColor;
            try
            {
                Console.ForegroundColor = temporaryForeground;
                Console.WriteLine(format, args);
            }
            finally
            {
                Console.ForegroundColor = origConsoleColor;
            }
        }

      
        /// <summary>
        /// Compares the service element names in the broker and HA service configuration files.
        /// Returns service element names that violate the following rules:
        /// - Service element names must match for non-SDK services
        /// - Service element names must not match for SDK services
        /// - Number of service elements must be equal for both configuration files
        /// </summary>
        /// <param name="matchingEpWarnings">Service element names of SDK services that match</param>
        /// <param name="nonMatchingEpWarnings">Service element names of non-SDK services that do not match</param>
        /// <param name="matchingNumEp">Indicates if the number of endpoints did not match if set to false</param>
        private static void CheckConfigFiles(out List<string> matchingEpWarnings, out List<string> nonMatchingEpWarnings, out bool matchingNumEp)
        {
            matchingEpWarnings = new List<string>();
            nonMatchingEpWarnings = new List<string>();
            matchingNumEp = true;

            string broker = ConfigFileLocation() + @"\" + BrokerAppConfigName;
            string haService = ConfigFileLocation() + @"\" + HAAppConfigName;

            // If either file is missing, nothing is compared and the outputs stay empty, with the
            // count treated as matching.
            if (File.Exists(broker) && File.Exists(haService))
            {
                // If either side is a minimal config, the comparison is skipped. A file that only
                // contains that marker string somewhere is skipped too.
                if (File.ReadAllText(broker).Contains("MinimalConfigFile") ||
                    File.ReadAllText(haService).Contains("MinimalConfigFile"))
                {
                    return;
                }
                XDocument brokerConfigXml = XDocument.Load(broker);
                XDocument haConfigXml = XDocument.Load(haService);

                // Endpoints are compared by their full XML text, so attribute order, whitespace or
                // namespace differences make two equal endpoints count as different.
                List<string> brokerEndpoints = GetEndpoints(brokerConfigXml);
                List<string> haEndpoints = GetEndpoints(haConfigXml);

                matchingNumEp = (brokerEndpoints.Count == haEndpoints.Count);

                foreach (var brokerEp in brokerEndpoints)
                {
                    try
                    {
                        // Admin, admin-query and environment-test endpoints must be different
                        // between the two services, because a match is reported. Every other
                        // endpoint must appear in the HA file too. Only the broker side is walked,
                        // so HA-only endpoints show up only through the count check.
                        if (brokerEp.Contains("BrokerAdminService") || brokerEp.Contains("BrokerAdminQuery") || brokerEp.Contains("BrokerEnvTests"))
                        {
                            if (haEndpoints.Contains(brokerEp))
                            {
                                matchingEpWarnings.Add(brokerEp);
                            }
                        } 
                        else if (!haEndpoints.Contains(brokerEp))
                        {
                            nonMatchingEpWarnings.Add(brokerEp);
                        }
                    } catch(Exception e)
                    {
                        Log.TraceErr("Endpoint comparison failed: {0}", e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves a list of endpoint definitions from a service configuration xml
        /// </summary>
        /// <param name="configFile">Configuration xml such as BrokerService.exe.config</param>
        /// <returns></returns>
        private static List<string> GetEndpoints(XDocument configFile)
        {
            return configFile.Descendants("endpoint").Select(x => x.ToString()).ToList();
        }

        /// <summary>
        /// Returns the location of the app.config files
        /// </summary>
        /// <returns>App.config directory path</returns>
        private static string ConfigFileLocation()
        {
            UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            // UriBuilder with UnescapeDataString turns a file: CodeBase into a local path and
            // decodes characters such as %20.
            return System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }

        #region App.Config migration
        private static void UpgradeAppConfig(bool upgrade)
        {
            // The .orig file is the template shipped with setup. With no template, this method
            // does nothing and the existing config is used as it is.
            string originalFile = ConfigLocation + ".orig";
            
            // The old appconfig was a merge of what's in Orig and old PIPC’s version of the minimal
            // for the purpose of this code we will say the old PIPC’s minimal exists only in the new PIPC
            // With the old one never touched by old PIPC.
            string oldMinimalFile = Path.Combine(Path.GetDirectoryName(ConfigLocation), Path.GetFileNameWithoutExtension(ConfigLocation) + ".minimal");

            if (File.Exists(originalFile))
            {
                // appconfig is confirmed to never get touched after setup.
                // though PIPC (setup) can be rerun multiple times, (after the upgrade), or other issues
                // lead to the file being cleared.
                // We also will accept to be called twice during an upgrade
                if (!File.Exists(ConfigLocation) || (File.ReadLines(oldMinimalFile).SequenceEqual(File.ReadLines(ConfigLocation))))
                {
                    // new installation, copy everything, overwriting junk.
                    // appconfig can't be invisible to tools as it's mistaken for a new installation 
                    Log.TraceMsg("{0} Appconfig file missing or identical to the minimal Appconfig, creating a new one from template", TracePrefix);
                    // The delete comes before the copy because File.Copy without overwrite throws
                    // if the target exists. File.Delete does nothing if the file is missing.
                    File.Delete(ConfigLocation);
                    File.Copy(originalFile, ConfigLocation);
                }
                else
                {
                    // A customised config is only merged during an upgrade. On a plain reinstall
                    // it is left exactly as it is.
                    if (upgrade)
                    {
                        Log.TraceMsg("{0} Merging old config file with the new one", TracePrefix);
                        XDocument existing = XDocument.Load(ConfigLocation);
                        XDocument source = XDocument.Load(originalFile);

                        try
                        {
                            // The backup is only for recovery. If it fails, the merge still goes
                            // ahead.
                            existing.Save(ConfigLocation + ".bak");
                        }
                        catch (Exception ex)
                        {
                            // may have no write permissions to the folder
                            Log.TraceMsg("{0} Failed saving the backup appconfig: {1}", TracePrefix, ex.Message);
                        }

                        // Fix a specific issue with the binding configuration endpoint of IRegistrar:
                        // Up to version 7.15 we have set the bindingId of this endpoint to ControllerWsHttpBinding,
                        // but in 7.15.4000 we changed it to ControllerWsHttpBindingWithLargeMessageSize.
                        FixRegistrarEndpointBindingConfiguration(existing);

                        XDocument merged = new XDocument(new object[]
                            {
                                ConfigUpgrade.Upgrade(existing, source, deprecateElementNotPresentInSource: true, deprecateMultipleOccurrences: true)
                            });
                        // The merged file has to be on disk before the next call, because that
                        // call opens ConfigLocation again through System.Configuration.
                        merged.Save(ConfigLocation);
                        
                        // The merge can keep older, smaller message limits. This raises them to at
                        // least the template's values and saves the result to the merged file.
                        EnforceMinimumRemoteAccessSettings(originalFile)
                            .Save(ConfigurationSaveMode.Minimal, forceSaveAll: true);
                    }
                }
            }
            else
            {
                Log.TraceErr("{0} Original appconfig file not found", TracePrefix);
            }
        }

        private static void FixRegistrarEndpointBindingConfiguration(XDocument config)
        {
            // Fix a specific issue with the binding configuration endpoint of IRegistrar:
            // Up to version 7.15 we have set the bindingId of this endpoint to ControllerWsHttpBinding,
            // but in 7.15.4000 we changed it to ControllerWsHttpBindingWithLargeMessageSize.
            // This means that any xml merge would result in two endpoints of the IRegistrar,
            // but one of them uses an invalid bindingId and SCM would fail to validate the config.
            var registrarServiceEndpoint = config.XPathSelectElement("/configuration/system.serviceModel/services/service[@name='Obrotro.Cds.Broker.Registrar']/endpoint");
            // Only the first endpoint of the Registrar service is looked at. If the service or the
            // attribute is missing, nothing changes.
            if (registrarServiceEndpoint is object)
            {
                var attr = registrarServiceEndpoint.Attribute("bindingConfiguration");
                if (attr is object && (string)attr == "ControllerWsHttpBinding")
                {
                    attr.Value = "ControllerWsHttpBindingWithLargeMessageSize";
                    Log.TraceMsg("{0} Corrected legacy binding configuration for IRegistrar", TracePrefix);
                }
            }
        }

        private static Configuration EnforceMinimumRemoteAccessSettings(string newConfigLocation)
        {
            Log.TraceEntryExit("{0} EnforceMinimumRemoteAccessSettings {1} ConfigLocation {2}", TracePrefix, newConfigLocation, ConfigLocation);
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap{ExeConfigFilename = ConfigLocation}, ConfigurationUserLevel.None);
            long maxReceivedMsgSize;
            int maxStringContentLength;
            GetRemoteAccessSettings(config, out maxReceivedMsgSize, out maxStringContentLength);

            var newConfig = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = newConfigLocation }, ConfigurationUserLevel.None);
            long newConfigMaxReceivedMsgSize;
            int newConfigMaxStringContentLength;
            GetRemoteAccessSettings(newConfig, out newConfigMaxReceivedMsgSize, out newConfigMaxStringContentLength);

            Log.TraceMsg("{0} EnforceMinimumRemoteAccessSettings: new msgSize {1} stringSize {2} merged msgSize {3} stringSize {4}", TracePrefix, newConfigMaxReceivedMsgSize, newConfigMaxStringContentLength, maxReceivedMsgSize, maxStringContentLength);
            // Each limit becomes the larger of the merged value and the template value. For
            // example, merged 65536 and template 1048576 gives 1048576, and a larger custom value
            // is kept.
            if (maxReceivedMsgSize < newConfigMaxReceivedMsgSize || maxStringContentLength < newConfigMaxStringContentLength)
            {
                SetRemoteAccessSettings(config, Math.Max(maxReceivedMsgSize, newConfigMaxReceivedMsgSize), Math.Max(maxStringContentLength, newConfigMaxStringContentLength));
            }

            Log.TraceEntryExit("{0} EnforceMinimumRemoteAccessSettings", TracePrefix);
            return config;
        }

        private static void GetRemoteAccessSettings(Configuration config, out long maxReceivedMsgSize, out int maxStringContentLength)
        {
            // If the binding is missing, both values stay 0. On the template side this means no
            // limit is enforced. On the merged side any template value wins.
            maxReceivedMsgSize = 0;
            maxStringContentLength = 0;
            ServiceModelSectionGroup serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);

            try // name dependent
            {
                var binding = serviceModel.Bindings.WSHttpBinding.Bindings["WsHttpBindingForRemoteAccess"];
                maxReceivedMsgSize = binding.MaxReceivedMessageSize;
                maxStringContentLength = binding.ReaderQuotas.MaxStringContentLength;
            }
            catch (Exception e)
            {
                Log.TraceErr("{0} GetRemoteAccessSettings failed to find the WsHttpBindingForRemoteAccess, error {1}", TracePrefix, e);
            }
        }

        private static void SetRemoteAccessSettings(Configuration config, long maxReceivedMsgSize, int maxStringContentLength)
        {
            ServiceModelSectionGroup serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);

            // If the named binding is missing, the set is skipped and only traced. The caller
            // still saves the configuration.
            try // name dependent
            {
                var binding = serviceModel.Bindings.WSHttpBinding.Bindings["WsHttpBindingForRemoteAccess"];
                binding.MaxReceivedMessageSize = maxReceivedMsgSize;
                binding.ReaderQuotas.MaxStringContentLength = maxStringContentLength;
            }
            catch (Exception e)
            {
                Log.TraceErr("{0} SetRemoteAccessSettings failed to find the WsHttpBindingForRemoteAccess, error {1}", TracePrefix, e);
            }
        }
        #endregion

        #region Helpers
        private static void ReserveUrls(IList<ComponentUrl> urls)
        {
            try
            {
                using (HttpApi httpApi = new HttpApi())
                {
                    // The HA service always reserves with its own SID, whatever is in ServiceSddl.
                    // Each grants execute access to that one service account.
                    httpApi.SafeReserveUrls(urls, LhcUtils.IsHaService ? HighAvailabilityServiceSddl : ServiceSddl);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(InvariantFormat(Strings.PIPCSetUrlFailed, ex));
            }
        }

        private static void RemoveUrls(IList<ComponentUrl> urls)
        {
            try
            {
                using (HttpApi httpApi = new HttpApi())
                {
                    // Removal uses the bare SID rather than the SDDL, and must use the same
                    // account the URLs were reserved for.
                    httpApi.SafeRemoveUrls(urls, LhcUtils.IsHaService ? HighAvailabilityServiceSid : BrokerServiceSid);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(InvariantFormat(Strings.PIPCRemoveUrlsFailed, ex));
            }
        }
        #endregion

        #region Formatting Helpers
        /// <summary>
        /// Formats a string replacing name for properties given in curly braces ( { } ) e.g. "The value of x is {X}", new { X = "Number" }.
        /// Full .NET format including method properties ( { } ) and formatting ( {0:00,00} ) are supported.
        /// </summary>
        /// <param name="format">The format string with named formatting</param>
        /// <param name="obj">Anonymous object containing properties as replacement patterns</param>
        /// <returns>The named replaced string</returns>
        private static string NamedFormat(string format, object obj)
        {
            // This matches "{Name}" and "{Name:format}". Only word characters are allowed in
            // names, so positional "{0}" also matches and looks up a property called "0".
            Regex regex = new Regex(@"\{(?<name>\w+)(?<format>:[^}]+)?\}");
            return regex.Replace(
                format,
                m => {
                    // An unknown property name gives null, which formats as an empty string rather
                    // than throwing.
                    object value = obj.GetType().GetProperty(m.Groups["name"].Value)?.GetValue(obj, null);
                    return InvariantFormat("{0"+m.Groups["format"].Value+"}", value);
                });
        }

        /// <summary>
        /// Convenience method for invariant formatting.
        /// </summary>
        /// <param name="format">The format string</param>
        /// <param name="args">Optional arguments for the format string</param>
        /// <returns>Invariant formatted string.</returns>
        private static string InvariantFormat(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
        #endregion

        #region SimpleStopController and Start controller

        /// <summary>
        /// Waits for the given service to stop and start.  Fails gracefully if can't talk to SCM.
        /// </summary>
        /// <param name="serviceName">String the name of the service</param>
        /// <param name="restart">Bool indicating whether we should also restart the service</param>
        /// <param name="showStatus">Bool indicating whether console output is enabled</param>
        private static void StopStartService(string serviceName, bool restart, bool showStatus)
        {
            var timeout = TimeSpan.FromMinutes(2.0);
            using (var svc = new ServiceController(serviceName))
            {
                try
                {
                    // If the service is not installed, reading Status throws. The catch below then
                    // reads it again, which throws out of this method.
                    if (svc.Status != ServiceControllerStatus.Stopped)
                    {
                        Log.TraceMsg("{0} Stopping Broker Service...", TracePrefix);
                        if (showStatus)
                        {
                            Console.WriteLine(Strings.PIPCStoppingService, serviceName);
                        }

                        svc.Stop();
                        svc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceErr("{0} Failed to stop Broker service, exception: {1}", TracePrefix, ex.ToString());

                    // Any process with this executable's name, other than this one, is killed.
                    // That includes the running service, which shares the image.
                    if (svc.Status != ServiceControllerStatus.Stopped)
                    {
                        var currentProcess = Process.GetCurrentProcess();
                        Log.TraceErr("{0} Service status {1}, try to kill the process", TracePrefix, svc.Status);
                        foreach (Process p in Process.GetProcessesByName(currentProcess.ProcessName))
                        {
                            if (p.Id != currentProcess.Id)
                            {
                                Log.TraceErr("{0} Kill Broker process: {1}", TracePrefix, p.Id);
                                p.Kill();
                            }
                        }
                    }
                }

                if (restart)
                {
                    Log.TraceMsg("{0} Starting Broker Service...", TracePrefix);
                    if (showStatus)
                    {
                        Console.WriteLine(Strings.PIPCStartingService, serviceName);
                    }

                    // Start and WaitForStatus are not guarded. A timeout after two minutes throws
                    // to the caller.
                    svc.Start();
                    svc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
            }
        }

        #endregion

        #region SelectedOptions
        private enum ProgramAction { RunService, ConfigureOnly, Failed }

        private sealed class SelectedOptions
        {
            /// <summary>
            /// These two defaults give a plain configure run its behaviour: report status and
            /// install.
            /// </summary>
            internal bool ShowStatus { get; set; } = true;
            internal bool InstallSettings { get; set; } = true;

            /// <summary>
            /// Default values are read from configuration when the object is created, which is
            /// before the options are parsed and before any upgrade. Install reads the ports again
            /// when they were not given.
            /// </summary>
            internal ushort SdkPort { get; set; } = ConfigHelper.SdkPort;
            internal ushort VdaPort { get; set; } = ConfigHelper.VdaPort;
            internal ushort XmlPort { get; set; } = ConfigHelper.XmlPort;
            internal ushort XmlTlsPort { get; set; } = ConfigHelper.XmlTlsPort;
            internal string LogFileName { get; set; } = ConfigurationManager.AppSettings["LogFileName"];

            internal bool ShowSettings { get; set; }
            internal bool ShowUsage { get; set; }
            internal bool OpenFirewall { get; set; } 
            internal bool Upgrade { get; set; }
            internal bool RunService { get; set; }
        }

        #endregion
    }
    #endregion
}
