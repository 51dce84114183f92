/*
 * Runs a broker with a full store plus operational events and an extra controller entry, then
 * checks in the log and the store what the site service handlers did. Events writes the events
 * with Uids counting down, so the delivery check shows the events are delivered in ascending Uid
 * order rather than in document order. The second test drops the operational events schema feature
 * and checks that one fewer handler is registered and that the events stay in the store.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Obrotro.Cds.CdsController.Tests
{
    /// <summary>
    /// The site services a running site registers: name cache, dead-controller reaper, operational events.
    /// </summary>
    public class SiteServicesTests
    {
        /// <summary>
        /// A controller entry other than the running one, with an old LastHeartbeat; the first test
        /// expects it in the name cache and then reaped.
        /// </summary>
        private const string StaleController = "<Controllers><Controller Uid='99999999-2222-3333-4444-555555555555' Sid='S-1-5-21-1-2-3-1000' Dns='stale.test' LastHeartbeat='2020-01-01T00:00:00Z' /></Controllers>";

        /// <summary>
        /// Uids run from count down to 1: Events(3) gives the Uids 3, 2, 1 with payload-3,
        /// payload-2, payload-1 in that order.
        /// </summary>
        private static string Events(int count) =>
            "<OperationalEvents>" + string.Concat(Enumerable.Range(1, count).Reverse().Select(i => $"<Event Uid='{i}' Type='SessionStarted'>payload-{i}</Event>")) + "</OperationalEvents>";

        [Fact]
        public void TheSiteServicesRefreshReapAndDeliverEveryEvent()
        {
            using (var exe = new Exe())
            {
                exe.Install();
                var store = ContainerRunTests.FullStore(exe, Events(150) + StaleController);

                // The wait targets the last payload, so all 150 events have been logged as
                // delivered before Ctrl+C.
                var (_, _, log) = exe.RunUntil("delivered: SessionStarted payload-150", "BrokerService.exe", "-DataStore " + store);

                Assert.Contains("Registering 4 Site Services handlers", log);
                // The name cache lists both controllers, the entry from the store and the running
                // one.
                Assert.Contains("name cache refreshed with 2 controllers: stale.test, " + ContainerRunTests.DnsName(exe), log);
                Assert.Contains("reaping dead controller 99999999-2222-3333-4444-555555555555 (stale.test)", log);
                var delivered = Regex.Matches(log, @"delivered: SessionStarted payload-(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value));
                // The exact sequence 1..150 rules out gaps, duplicates and any other order.
                Assert.Equal(Enumerable.Range(1, 150), delivered);
                var data = XDocument.Load(store).Root;
                Assert.Empty(data.Element("OperationalEvents").Elements());
                // Only the running controller remains in the store, and the operational events
                // were removed.
                Assert.Equal(new[] { ContainerRunTests.DnsName(exe) }, data.Element("Controllers").Elements().Select(c => (string)c.Attribute("Dns")));
                Assert.Contains("HostingMonitor: lease lost", log);
                Assert.Contains("SSM: lease lost for OperationalEventsService", log);
            }
        }

        [Fact]
        public void WithoutTheOpEventsFeatureTheEventsStay()
        {
            using (var exe = new Exe())
            {
                exe.Install();
                // The store has everything FullStore adds except the operational events feature,
                // plus three events.
                var store = ContainerRunTests.Store(exe, $"<Site Uid='{ContainerRunTests.SiteUid}' /><SchemaFeatures>{ContainerRunTests.BrokerSchema}</SchemaFeatures>{ContainerRunTests.ConfigService}{Events(3)}");

                // No delivery ever happens here, so the run waits for the name cache refresh
                // instead.
                var (_, _, log) = exe.RunUntil("name cache refreshed", "BrokerService.exe", "-DataStore " + store);

                Assert.Contains("Registering 3 Site Services handlers", log);
                Assert.DoesNotContain("delivered", log);
                Assert.Equal(3, XDocument.Load(store).Root.Element("OperationalEvents").Elements().Count());
            }
        }
    }
}
