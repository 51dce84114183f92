/*
 * Tests of HighAvailabilityService.exe and of BrokerService.exe hosted by mono-service, all in a
 * private Exe copy. The install and uninstall test reads the emulated registry for the service's
 * state and its URL reservations under ConfigureTests.UrlAcl. The run test uses
 * ContainerRunTests.FullStore plus a cloud-connector environment variable and checks both
 * trace.log and the event log file. The service tests start the exe through StartService, take its
 * pid from the lock file and signal it with kill.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Obrotro.Cds.CdsController.Tests
{
    /// <summary>
    /// The high-availability variant, its cloud-connector event log, and the Windows service run.
    /// </summary>
    public class HighAvailabilityTests
    {
        /// <summary>
        /// The descriptor every URL reservation is expected to carry after -Install.
        /// </summary>
        private const string HaSddl = "D:(A;;GX;;;S-1-5-80-2239082609-3173139821-931140720-3785353364-1067142352)";
        private const string HaService = @"SYSTEM\CurrentControlSet\Services\ObrotroHighAvailabilityService";

        [Fact]
        public void HaConfigureActsOnTheHaServiceAndItsPeerUrl()
        {
            using (var exe = new Exe())
            {
                // -Install runs on a fresh copy without Install, so everything checked here comes
                // from this one call.
                var (code, output, _) = exe.Run("HighAvailabilityService.exe", "-Install");

                Assert.Equal(0, code);
                Assert.Contains("Starting service ObrotroHighAvailabilityService...", output);
                Assert.Equal("Running", exe.Registry(HaService, "State"));
                var urls = exe.RegistryValues(ConfigureTests.UrlAcl);
                Assert.Equal(HaSddl, urls["http://+:80/Obrotro/CdsController/ISecondaryBrokerElection/"]);
                Assert.Equal(HaSddl, urls["http://+:89/Obrotro/BrokerAdmin/v2/"]);
                // Beyond the two named URLs, every reservation present must carry the same
                // descriptor.
                Assert.All(urls.Values, sddl => Assert.Equal(HaSddl, sddl));

                (code, _, _) = exe.Run("HighAvailabilityService.exe", "-Uninstall");

                Assert.Equal(0, code);
                Assert.Empty(exe.RegistryValues(ConfigureTests.UrlAcl));
                Assert.Equal("Stopped", exe.Registry(HaService, "State"));
            }
        }

        [Fact]
        public void HaRunSkipsTheSiteJoinAndLogsEventsToFileAsACloudConnector()
        {
            using (var exe = new Exe())
            {
                exe.Install("HighAvailabilityService.exe");
                // XmlStaIdentity is removed before the run, and the test checks afterwards that
                // the run did not write it back.
                exe.SetRegistry(ConfigureTests.Settings, "XmlStaIdentity", null);
                // Set through Env so it reaches the RunUntil run in addition to the variables
                // RunUntil sets itself.
                exe.Env["FMA_IS_CLOUD_CONNECTOR"] = "1";
                var store = ContainerRunTests.FullStore(exe, "<OperationalEvents><Event Uid='1' Type='T'>p</Event></OperationalEvents>");

                var (code, _, log) = exe.RunUntil("NormalOperation", "HighAvailabilityService.exe", "-DataStore " + store);

                Assert.Equal(0, code);
                // Every log line starting with "20" must carry the "] [HA] " tag.
                Assert.All(log.Split('\n').Where(l => l.StartsWith("20")), line => Assert.Contains("] [HA] ", line));
                Assert.Contains("Join site skipped for high-availability broker environment", log);
                Assert.Contains("Site bootstrap state transitioning: Disconnected -> ControllerCommunicationOk", log);
                Assert.Contains("Registering 1 Site Services handlers", log);
                Assert.Null(exe.Registry(ConfigureTests.Settings, "XmlStaIdentity"));
                // Events go to BrokerEvents.log in the run folder, written by the program during
                // the run.
                var events = exe.Read("BrokerEvents.log");
                Assert.Contains("Obrotro High Availability Service Information 1000 ControllerStarting", events);
                Assert.Contains("Obrotro High Availability Service Information 1001 ControllerStarted", events);
            }
        }

        [Fact]
        public void TheWindowsServiceWaitsOnAMinimalConfigAndStopsOnSigterm()
        {
            using (var exe = new Exe())
            {
                var config = exe.PathOf("BrokerService.exe.config");
                // The same config-only setup as AMinimalConfigWaitsUntilStopped, so the service
                // has nothing but a log file name to start from.
                File.WriteAllText(config, exe.Read(config).Replace("</appSettings>", $"<add key='LogFileName' value='{exe.PathOf("trace.log")}' /></appSettings>"));

                var pid = StartService(exe);
                exe.WaitForLog("Controller not configured, awaiting restart...");
                // SIGTERM is expected to trigger the orderly stop, which is confirmed through the
                // two log lines that follow.
                Process.Start("kill", "-TERM " + pid).WaitForExit();

                exe.WaitForLog("Stopped (minimal config only)");
                exe.WaitForLog("OnStop Complete");
            }
        }

        [Fact]
        public void TheWindowsServiceWithAFullConfigChecksItAndStartsTheController()
        {
            using (var exe = new Exe())
            {
                // With a full install the service logs "Failed (Initialization)"; the test waits
                // for that, kills it outright and checks only the lines logged before the failure.
                exe.Install();

                var pid = StartService(exe);
                exe.WaitForLog("Failed (Initialization)");
                Process.Start("kill", "-KILL " + pid).WaitForExit();

                var log = exe.Read("trace.log");
                Assert.Contains("Checking service config files for compatibility...", log);
                Assert.Contains("OnStart Complete", log);
                Assert.Contains("Controller configured, beginning start-up sequence", log);
                Assert.Contains("WindowsPrincipal.IsInRole", log);
            }
        }

        private static string StartService(Exe exe)
        {
            // mono-service starts the exe in the background with the run folder as its working
            // directory (-d) and writes its pid to the lock file (-l); the launcher exits, which
            // is waited for.
            using (var service = Process.Start(exe.Start("mono-service", $"-l:{exe.PathOf("service.lock")} -d:{exe.Dir} BrokerService.exe")))
            {
                service.WaitForExit();
            }
            // The lock file is polled until it is non-empty, so its content is a full pid before
            // it is returned for kill.
            exe.WaitUntil(() => File.Exists(exe.PathOf("service.lock")) && exe.Read("service.lock").Trim().Length > 0, "the service's lock file");
            return exe.Read("service.lock").Trim();
        }
    }
}
