/*
 * Tests that run BrokerService.exe with -Run against an XML data store file and check what each
 * run leaves behind. Each test drives a run through Exe.RunUntil, then checks the exit code, the
 * console output, trace.log and the files the program rewrote. Store and FullStore write the
 * store; FullStore adds a site, both schema features and a configuration service, which is what a
 * run needs to reach NormalOperation. The other test classes build their stores from these
 * constants and helpers. DnsName reads trace.log, so it only works once a run has written the
 * controller identity line.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Obrotro.Cds.CdsController.Tests
{
    /// <summary>
    /// The container run: -Run on a configured install, stopped with Ctrl+C.
    /// </summary>
    public class ContainerRunTests
    {
        internal const string SiteUid = "11111111-2222-3333-4444-555555555555";
        internal const string BrokerSchema = "<Feature Id='6a2e9f2c-1b7d-4c1e-9a53-0d1b7e4f2a10' />";
        internal const string OpEventsV2 = "<Feature Id='e3c4b0d1-5f6a-4a8b-9c2d-7e1f0a3b4c5d' />";
        internal const string ConfigService = "<ConfigurationServices><Service Address='http://config.test/Obrotro/Configuration/' /></ConfigurationServices>";

        /// <summary>
        /// Each call overwrites store.xml, so a second call in the same test replaces the first
        /// store; the returned full path is what the tests pass after -DataStore.
        /// </summary>
        internal static string Store(Exe exe, string content)
        {
            File.WriteAllText(exe.PathOf("store.xml"), "<DataStore>" + content + "</DataStore>");
            return exe.PathOf("store.xml");
        }

        /// <summary>
        /// The extra fragment is placed after the configuration service element; other tests use it
        /// to add OperationalEvents or Controllers.
        /// </summary>
        internal static string FullStore(Exe exe, string more = "") =>
            Store(exe, $"<Site Uid='{SiteUid}' Name='Site' /><SchemaFeatures>{BrokerSchema}{OpEventsV2}</SchemaFeatures>{ConfigService}{more}");

        [Fact]
        public void RunBringsTheSiteToNormalOperationAndCtrlCUnwindsIt()
        {
            using (var exe = new Exe())
            {
                exe.Install();
                // The update script file is not read for content here; the test later expects its
                // file name, broker_1.sql, to be recorded under UpdatePackages in the store.
                Directory.CreateDirectory(exe.PathOf("UpdateScripts"));
                File.WriteAllText(exe.PathOf("UpdateScripts/broker_1.sql"), "-- update");
                var store = FullStore(exe);

                // The callback runs while the process is still up, before Ctrl+C is sent, because
                // services.xml is emptied again on shutdown (see the last assertion).
                var (code, output, log) = exe.RunUntil("NormalOperation", "BrokerService.exe", $"-DataStore {store} -SvcRegistry {exe.PathOf("services.xml")}",
                    running: () =>
                    {
                        var instances = XDocument.Load(exe.PathOf("services.xml")).Root.Elements("Instance").ToList();
                        // Empty interface types and those ending in "Sta" are dropped and the rest
                        // sorted, so the check ignores registration order but demands exactly
                        // these five.
                        Assert.Equal(new[] { "EnvironmentTest", "InterService", "SDK", "XML.Broker", "XML.SSL.Broker" },
                            instances.Select(i => (string)i.Attribute("InterfaceType")).Where(t => t != "" && !t.EndsWith("Sta")).OrderBy(t => t));
                        // Registered addresses must carry the host name that the log reports,
                        // never localhost; the Sta XML endpoint is expected over https on that
                        // name.
                        Assert.DoesNotContain(instances, i => ((string)i.Attribute("Address")).Contains("localhost"));
                        Assert.Contains(instances, i => (string)i.Attribute("Address") == "https://" + DnsName(exe) + "/Obrotro/Xml/Sta/");
                    });

                Assert.Equal(0, code);
                Assert.Contains("Stopping ObrotroBrokerService...", output);
                Assert.Contains("Controller identity: SID S-1-5-21-", log);
                Assert.Contains("VirtualSiteManager: starting virtual site 00000000-0000-0000-0000-000000000000", log);
                Assert.Contains("Site bootstrap state transitioning: Disconnected -> ControllerCommunicationOk", log);
                foreach (var step in new[] { "ControllerStarting", "ControllerSdkStarted", "ControllerDatabaseStartupOk", "ControllerStarted", "OpEventsInitialized -> Inactive", "Stopped ********" })
                {
                    Assert.Contains(step, log);
                }
                // The XmlMultiplexer termination must appear in the log before the worker
                // connections are closed down.
                Assert.True(log.IndexOf("XmlMultiplexer: terminated") < log.IndexOf("WorkerConnections: closed down"));
                var data = XDocument.Load(store).Root;
                Assert.Equal(DnsName(exe), (string)data.Element("Controllers").Element("Controller").Attribute("Dns"));
                Assert.Equal("broker_1.sql", (string)data.Element("UpdatePackages").Element("Package").Attribute("Name"));
                // After the stop, the service registry file has no child elements left, so every
                // instance seen while running was removed again.
                Assert.Empty(XDocument.Load(exe.PathOf("services.xml")).Root.Elements());
            }
        }

        /// <summary>
        /// The first argument picks the store: "none" runs without -DataStore, "unreachable" points
        /// at missing.xml, which is never created, and any other value is written as store content.
        /// Each of the others lacks something FullStore has: the broker schema feature, a site Uid
        /// or the configuration services.
        /// </summary>
        [Theory]
        [InlineData("none", "Site start sequence not complete (OpEventsInitialized)")]
        [InlineData("unreachable", "Broker event 1020 (Error): NoDatabaseConnectivity")]
        [InlineData("<SchemaFeatures>" + OpEventsV2 + "</SchemaFeatures>", "Broker event 1021 (Error): DbMissingMandatoryFeature")]
        [InlineData("<Site /><SchemaFeatures>" + BrokerSchema + "</SchemaFeatures>" + ConfigService, "Warning: Broker Service is not a member of a site")]
        [InlineData("<Site Uid='" + SiteUid + "' /><SchemaFeatures>" + BrokerSchema + "</SchemaFeatures>", "Warning: No configuration services configured")]
        public void EachOtherOutcomeIsRetried(string store, string outcome)
        {
            using (var exe = new Exe())
            {
                exe.Install();
                var args = store == "none" ? string.Empty : "-DataStore " + (store == "unreachable" ? exe.PathOf("missing.xml") : Store(exe, store));

                // The wait is for the retry message rather than NormalOperation, because none of
                // these stores lets the site reach it.
                var (code, _, log) = exe.RunUntil("Site state machine resumes", "BrokerService.exe", args);

                Assert.Equal(0, code);
                Assert.Contains(outcome, log);
                Assert.DoesNotContain("NormalOperation", log);
                Assert.DoesNotContain("ControllerCommunicationOk", log);
            }
        }

        [Fact]
        public void AMinimalConfigWaitsUntilStopped()
        {
            using (var exe = new Exe())
            {
                var config = exe.PathOf("BrokerService.exe.config");
                // There is no Install here, so the only setup is a LogFileName in the exe's config
                // file; without it RunUntil would have no trace.log to wait on.
                File.WriteAllText(config, exe.Read(config).Replace("</appSettings>", $"<add key='LogFileName' value='{exe.PathOf("trace.log")}' /></appSettings>"));

                // No arguments at all, so the program only has the minimal config to work from.
                var (code, _, log) = exe.RunUntil("Controller not configured, awaiting restart...", "BrokerService.exe", string.Empty);

                Assert.Equal(0, code);
                Assert.Contains("Stopped (minimal config only)", log);
            }
        }

        [Fact]
        public void VirtualSitesComeFromTheirRegistryOrAreEnrolled()
        {
            using (var exe = new Exe())
            {
                exe.Install();
                var sites = exe.PathOf("sites.xml");
                File.WriteAllText(sites, "<VirtualSites><Site Id='" + SiteUid + "' Name='Listed' /></VirtualSites>");

                // In the first run the registry lists the site, so the log must show both its Uid
                // and its listed name.
                var (_, _, log) = exe.RunUntil("NormalOperation", "BrokerService.exe", $"-DataStore {FullStore(exe)} -VirtualSiteRegistry {sites}");
                Assert.Contains("starting virtual site " + SiteUid + " (Listed)", log);

                // The registry is emptied and trace.log deleted so the second wait cannot match
                // the first run's NormalOperation line and the log read holds only the second run.
                File.WriteAllText(sites, "<VirtualSites />");
                File.Delete(exe.PathOf("trace.log"));
                (_, _, log) = exe.RunUntil("NormalOperation", "BrokerService.exe", $"-DataStore {FullStore(exe)} -VirtualSiteProviderType Registry -VirtualSiteRegistry {sites} -AllowSiteAutoEnrollment");
                // The Uid is the one the program wrote into sites.xml while auto-enrolling. The
                // test only checks that this written id is the one started, not its value.
                var enrolled = (string)XDocument.Load(sites).Root.Element("Site").Attribute("Id");
                Assert.Contains("starting virtual site " + enrolled, log);
            }
        }

        /// <summary>
        /// Takes the first log line containing "Controller identity" and returns its last
        /// space-separated word; Trim drops a trailing carriage return. First throws if no such
        /// line was logged yet.
        /// </summary>
        internal static string DnsName(Exe exe) => exe.Read("trace.log").Split('\n').First(l => l.Contains("Controller identity")).Split(' ').Last().Trim();
    }
}
