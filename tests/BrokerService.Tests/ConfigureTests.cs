/*
 * Runs the configure command line of BrokerService.exe, and in one case
 * HighAvailabilityService.exe, through the Exe helper, then checks exit codes, printed text, the
 * written config files and registry values. Each test creates its own Exe in a using block and may
 * run the executable several times. Later runs see what earlier runs wrote, so the order of runs
 * inside a test matters. Run returns the exit code, standard output and standard error as a tuple.
 * Many expected help and message texts come from Strings rather than being repeated here.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Obrotro.Cds.CdsController.Tests
{
    /// <summary>
    /// The configure command line, run as an installer or administrator runs it.
    /// </summary>
    public class ConfigureTests
    {
        /// <summary>
        /// Registry key paths that the tests read back through exe.Registry and exe.RegistryValues.
        /// </summary>
        internal const string Settings = @"Software\Obrotro\DesktopServer";
        internal const string UrlAcl = @"SYSTEM\CurrentControlSet\Services\HTTP\Parameters\UrlAclInfo";
        internal const string FirewallRules = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";
        /// <summary>
        /// The exact value every URL reservation written by install must hold. It is compared as a
        /// whole string, so any change to the value fails the install test.
        /// </summary>
        private const string BrokerSddl = "D:(A;;GX;;;S-1-5-80-4282727371-3156859977-1603884182-815231959-1553511488)";
        /// <summary>
        /// Install must leave ProdCachedResult under this key. The grace period test builds the
        /// paths for its three licensing roots by hand instead of using this constant.
        /// </summary>
        private const string Licensing = @"Software\Wow6432Node\Obrotro\Licensing\XDT";

        [Fact]
        public void HelpPrintsEveryOptionsHelp()
        {
            using (var exe = new Exe())
            {
                // All three spellings of help must exit with 0 and print the same help texts.
                foreach (var option in new[] { "-Help", "-?", "/help" })
                {
                    var (code, output, _) = exe.Run("BrokerService.exe", option);

                    Assert.Equal(0, code);
                    foreach (var help in new[]
                    {
                        Strings.PIPCUsageTextHeader, Strings.PIPCUsageTextHelp, Strings.PIPCUsageTextShow, Strings.PIPCUsageTextLogfile,
                        Strings.PIPCUsageTextClearLogfile, Strings.PIPCUsageTextFirewall, Strings.PIPCUsageTextSdkPort, Strings.PIPCUsageTextVdaPort,
                        Strings.PIPCUsageTextStoreFrontPort, Strings.PIPCUsageTextStoreFrontTlsPort, Strings.PIPCUsageTextUninstall,
                        Strings.PIPCUsageTextUpgrade, Strings.PIPCUsageTextQuiet, Strings.PIPCUsageTextInstall
                    })
                    {
                        Assert.Contains(help, output);
                    }
                    // The options must appear in exactly this order. Each usage line that starts
                    // with two spaces and a dash yields its first word: "  -SdkPort <port> ..."
                    // trims to "-SdkPort". Adding, removing or reordering an option in the usage
                    // text therefore needs this list changed too. The first entry is "-?", not
                    // "-Help".
                    Assert.Equal(
                        new[] { "-?", "-Show", "-Logfile", "-ClearLogfile", "-ConfigureFirewall", "-SdkPort", "-VdaPort", "-StoreFrontPort", "-StoreFrontTlsPort", "-Uninstall", "-Upgrade", "-Quiet", "-Install" },
                        output.Split('\n').Where(l => l.StartsWith("  -")).Select(l => l.Trim().Split(' ')[0]));
                }
            }
        }

        [Fact]
        public void ShowPrintsTheConfiguredPortsAndLogFile()
        {
            using (var exe = new Exe())
            {
                // This run only stores the values, and its result is not checked. The -Show run
                // below must read back what it wrote.
                exe.Run("BrokerService.exe", "-Quiet", "-SdkPort", "8080", "-VdaPort", "8081", "-StoreFrontPort", "8082", "-StoreFrontTlsPort", "8443", "-Logfile", "trace.log");

                var (code, output, _) = exe.Run("BrokerService.exe", "-Show");

                Assert.Equal(0, code);
                // The values must appear in this order, separated by single "\n" line ends. Output
                // with "\r\n" between the lines would fail this check.
                Assert.Contains("SDK port: 8080\nVDA port: 8081\nStoreFront port: 8082\nStoreFront TLS port: 8443\nLog file: trace.log", output);
            }
        }

        [Fact]
        public void InstallConfiguresTheServiceAndKeepsACustomisedConfig()
        {
            using (var exe = new Exe())
            {
                // Without -Quiet the run prints its progress. -WiPort and -WiSslPort do not appear
                // in the help list, yet their values must land in XmlServicesPort and
                // XmlServicesSslPort, the same values -StoreFrontPort and -StoreFrontTlsPort
                // report.
                var (code, output, error) = exe.Run("BrokerService.exe", "-SdkPort", "8080", "-VdaPort", "8081", "-WiPort", "8082", "-WiSslPort", "8443", "-Logfile", "trace.log", "-ConfigureFirewall");

                Assert.Equal(0, code);
                Assert.Equal(string.Empty, error);
                Assert.Contains("Starting service ObrotroBrokerService...", output);
                Assert.Contains(Strings.PIPCCommandSuccessful, output);
                var config = exe.Read("BrokerService.exe.config");
                Assert.DoesNotContain("MinimalConfigFile", config);
                Assert.Contains("<add key=\"LogFileName\" value=\"trace.log\" />", config);
                Assert.Contains("address=\"http://localhost:8080/Obrotro/BrokerAdmin/v2/\"", config);
                Assert.Contains("address=\"http://localhost:8081/Obrotro/CdsController/IRegistrar\"", config);
                // No option sets the ISecondaryBrokerControl endpoint, so it keeps port 80.
                Assert.Contains("address=\"http://localhost:80/Obrotro/CdsController/ISecondaryBrokerControl\"", config);

                Assert.StartsWith("STA", exe.Registry(Settings, "XmlStaIdentity"));
                Assert.Equal("8082", exe.Registry(Settings, "XmlServicesPort"));
                Assert.Equal("8443", exe.Registry(Settings, "XmlServicesSslPort"));
                var urls = exe.RegistryValues(UrlAcl);
                // Six reservations are expected. The last two use port 80, which none of the
                // options passed here sets.
                foreach (var url in new[]
                {
                    "http://+:8080/Obrotro/BrokerAdmin/v2/", "http://+:8081/Obrotro/CdsController/IRegistrar/",
                    "http://+:8082/Obrotro/Xml/Broker/", "https://+:8443/Obrotro/Xml/Broker/",
                    "http://+:80/Obrotro/XaXdProxy/", "http://+:80/Obrotro/InterBroker/v1/"
                })
                {
                    Assert.Equal(BrokerSddl, urls[url]);
                }
                Assert.Equal("0", exe.Registry(Settings + @"\WebSocketCounters\Clients", "ActiveConnections"));
                Assert.Equal("0", exe.Registry(Settings + @"\WebSocketCounters\Peers", "ActiveConnections"));
                // Only the four ports given on the command line appear in the firewall rule, in
                // option order.
                Assert.Equal("TCP:8080,8081,8082,8443", exe.Registry(FirewallRules, Strings.FirewallName));
                Assert.NotNull(exe.Registry(Licensing, "ProdCachedResult"));
                Assert.Equal("Running", exe.Registry(@"SYSTEM\CurrentControlSet\Services\ObrotroBrokerService", "State"));

                // A run with no port options must leave a hand-edited config byte for byte as it
                // was and print nothing under -Quiet.
                var customised = config.Replace("8080", "9090");
                File.WriteAllText(exe.PathOf("BrokerService.exe.config"), customised);
                (code, output, _) = exe.Run("BrokerService.exe", "-Quiet");

                Assert.Equal(0, code);
                Assert.Equal(string.Empty, output);
                Assert.Equal(customised, exe.Read("BrokerService.exe.config"));
            }
        }

        [Fact]
        public void UpgradeMergesACustomisedConfigWithTheNewTemplate()
        {
            using (var exe = new Exe())
            {
                // ProgramData points into the Exe folder so that the licensing cache folder the
                // upgrade creates can be found through PathOf.
                exe.Env["ProgramData"] = exe.Dir;
                exe.Run("BrokerService.exe", "-Quiet", "-SdkPort", "8080");
                // Each Replace must match the template text exactly. If the template changes, a
                // Replace silently does nothing; then some later assertions fail and others pass
                // without testing the merge.
                var old = exe.Read("BrokerService.exe.config")
                    .Replace("maxReceivedMessageSize=\"1048576\"", "maxReceivedMessageSize=\"65536\"")
                    .Replace("maxStringContentLength=\"1048576\"", "maxStringContentLength=\"4194304\"")
                    .Replace("bindingConfiguration=\"ControllerWsHttpBindingWithLargeMessageSize\" contract=\"Obrotro.Cds.Protocol.Controller.IRegistrar\"",
                             "bindingConfiguration=\"ControllerWsHttpBinding\" contract=\"Obrotro.Cds.Protocol.Controller.IRegistrar\"")
                    .Replace("<add key=\"LogFileName\" value=\"\" />", "<add key=\"LogFileName\" value=\"mine.log\" /><add key=\"Retired\" value=\"1\" />")
                    .Replace("</appSettings>", "<add key=\"WebSocket.Url\" value=\"http://+:81/Obrotro/XaXdProxy/\" /></appSettings>");
                File.WriteAllText(exe.PathOf("BrokerService.exe.config"), old);

                var (code, _, error) = exe.Run("BrokerService.exe", "-Upgrade", "-Quiet");

                Assert.Equal(0, code);
                Assert.Equal(string.Empty, error);
                // The .bak file must hold the customised config exactly as it was before the
                // upgrade.
                var backup = exe.Read("BrokerService.exe.config.bak");
                Assert.Contains("<add key=\"Retired\" value=\"1\" />", backup);
                Assert.Contains("bindingConfiguration=\"ControllerWsHttpBinding\" contract=\"Obrotro.Cds.Protocol.Controller.IRegistrar\"", backup);
                var merged = exe.Read("BrokerService.exe.config");
                Assert.Contains("http://localhost:8080/Obrotro/BrokerAdmin/v2/", merged);
                Assert.Contains("value=\"mine.log\"", merged);
                // Keys the template does not know are kept only as "Deprecated:" comments, while
                // the customised LogFileName value survives.
                Assert.Contains("<!-- Deprecated: <add key=\"Retired\" value=\"1\" /> -->", merged);
                Assert.Contains("<!-- Deprecated: <add key=\"WebSocket.Url\" value=\"http://+:81/Obrotro/XaXdProxy/\" /> -->", merged);
                // The binding reverts to the template's, but the two size limits do not follow one
                // side. For maxReceivedMessageSize, 65536 against the template's 1048576 gives
                // 1048576. For maxStringContentLength, 4194304 against 1048576 keeps 4194304. Both
                // results fit keeping the larger value.
                Assert.Contains("bindingConfiguration=\"ControllerWsHttpBindingWithLargeMessageSize\" contract=\"Obrotro.Cds.Protocol.Controller.IRegistrar\"", merged);
                Assert.Contains("maxReceivedMessageSize=\"1048576\"", merged);
                Assert.Contains("maxStringContentLength=\"4194304\"", merged);
                Assert.True(Directory.Exists(exe.PathOf("Obrotro/Broker/Cache/Licensing")));
            }
        }

        [Fact]
        public void UninstallRemovesWhatInstallLeft()
        {
            using (var exe = new Exe())
            {
                exe.Env["ProgramData"] = exe.Dir;
                exe.Run("BrokerService.exe", "-Quiet", "-ConfigureFirewall");
                Directory.CreateDirectory(exe.PathOf("Obrotro/Broker/Cache/Licensing"));
                // The Sync folder is created only here, so the assertions below require uninstall
                // to remove cache folders that install never made.
                Directory.CreateDirectory(exe.PathOf("Obrotro/Broker/Cache/Sync"));

                var (code, output, _) = exe.Run("BrokerService.exe", "-Uninstall");

                Assert.Equal(0, code);
                Assert.Contains("Stopping service ObrotroBrokerService...", output);
                Assert.False(File.Exists(exe.PathOf("BrokerService.exe.config")));
                // Assert.Empty covers every value under these keys, so any other reservation or
                // firewall rule left there fails the test.
                Assert.Empty(exe.RegistryValues(UrlAcl));
                Assert.Empty(exe.RegistryValues(FirewallRules));
                Assert.False(exe.RegistryKeyExists(@"Software\Obrotro"));
                Assert.False(exe.RegistryKeyExists(@"Software\Wow6432Node\Obrotro"));
                Assert.Equal("Stopped", exe.Registry(@"SYSTEM\CurrentControlSet\Services\ObrotroBrokerService", "State"));
                Assert.False(Directory.Exists(exe.PathOf("Obrotro/Broker/Cache/Licensing")));
                Assert.False(Directory.Exists(exe.PathOf("Obrotro/Broker/Cache/Sync")));
            }
        }

        [Fact]
        public void ConfigCheckWarnsWhereTheBrokerAndHaConfigsDisagree()
        {
            using (var exe = new Exe())
            {
                // Copying the .orig files first resets both configs. Each later edit then starts
                // from this same ha text, so the three cases do not build on each other.
                File.Copy(exe.PathOf("BrokerService.exe.config.orig"), exe.PathOf("BrokerService.exe.config"), true);
                File.Copy(exe.PathOf("HighAvailabilityService.exe.config.orig"), exe.PathOf("HighAvailabilityService.exe.config"), true);
                var ha = exe.Read("HighAvailabilityService.exe.config");
                // -Show also runs the check that compares the two configs.
                Func<string> check = () => exe.Run("BrokerService.exe", "-Show").Out;

                Assert.DoesNotContain("Warning", check());

                // The high availability SDK endpoint uses port 89 by default and the broker's uses
                // 80. Moving it to 80 makes both SDK endpoints the same.
                File.WriteAllText(exe.PathOf("HighAvailabilityService.exe.config"), ha.Replace("localhost:89", "localhost:80"));
                Assert.Contains("Warning: the SDK endpoints of BrokerService.exe.config and HighAvailabilityService.exe.config must differ", check());

                File.WriteAllText(exe.PathOf("HighAvailabilityService.exe.config"), ha.Replace("IRegistrar\"", "IRegistrar2\""));
                Assert.Contains("Warning: the non-SDK endpoints of BrokerService.exe.config and HighAvailabilityService.exe.config must match", check());

                // This removes the content of that endpoint line, so the two configs no longer
                // define the same number of endpoints.
                var endpoint = ha.Split('\n').First(l => l.Contains("ISecondaryBrokerControl\""));
                File.WriteAllText(exe.PathOf("HighAvailabilityService.exe.config"), ha.Replace(endpoint, string.Empty));
                Assert.Contains("do not define the same number of endpoints", check());
            }
        }

        [Fact]
        public void AMistakeFailsWithMinusOneAndLeavesTheConfig()
        {
            using (var exe = new Exe())
            {
                // The config is read once, before the loop, and compared after every failed run.
                // So no rejected command line may change it.
                var config = exe.Read("BrokerService.exe.config");
                foreach (var (args, message) in new[]
                {
                    (new[] { "-Bogus" }, "Error: Unknown option '-Bogus'"),
                    (new[] { "-SdkPort", "abc" }, "Error: Invalid value 'abc' for option -SdkPort"),
                    (new[] { "-SdkPort", "70000" }, "Error: Invalid value '70000' for option -SdkPort"),
                    (new[] { "-SdkPort" }, "Error: Option -SdkPort needs a value"),
                    (new[] { "-Run" }, "Error: Unknown option '-Run'")
                })
                {
                    var (code, output, error) = exe.Run("BrokerService.exe", args);

                    // The name speaks of minus one; 255 is the low byte of -1.
                    Assert.Equal(255, code);
                    Assert.Contains(message, error);
                    Assert.DoesNotContain(Strings.PIPCCommandSuccessful, output);
                    Assert.Equal(config, exe.Read("BrokerService.exe.config"));
                }
            }
        }

        [Fact]
        public void WithoutAServiceConfiguredTheSdkPortDefaultsPerService()
        {
            using (var exe = new Exe())
            {
                Assert.Contains("SDK port: 80\nVDA port: 80\nStoreFront port: 80\nStoreFront TLS port: 443", exe.Run("BrokerService.exe", "-Show").Out);
                // This high availability default of 89 is why the config check case swaps
                // localhost:89 for localhost:80.
                Assert.Contains("SDK port: 89\nVDA port: 80", exe.Run("HighAvailabilityService.exe", "-Show").Out);
            }
        }

        [Fact]
        public void InstallWritesTheGracePeriodStampUnderEachLicensingRootAndOnlyUpgradeRewritesIt()
        {
            using (var exe = new Exe())
            {
                // Three roots times two value names give six values, ordered root by root. Zip
                // below pairs them position by position.
                Func<string[]> stamps = () => new[] { "XDT", "MPS", "CVAP" }
                    .SelectMany(root => new[] { "ProdCachedValue", "ProdCachedResult" }.Select(name => exe.Registry(@"Software\Wow6432Node\Obrotro\Licensing\" + root, name)))
                    .ToArray();
                exe.Run("BrokerService.exe", "-Quiet");
                var installed = stamps();

                Assert.All(installed, Assert.NotNull);

                // The pause separates the runs in time, so an unchanged stamp after the second run
                // cannot come from both runs happening at the same instant.
                System.Threading.Thread.Sleep(20);
                exe.Run("BrokerService.exe", "-Quiet");
                Assert.Equal(installed, stamps());

                exe.Run("BrokerService.exe", "-Quiet", "-Upgrade");
                // Tuple.Create puts the new value in Item1 and the installed one in Item2. Every
                // one of the six values must change after the upgrade.
                Assert.All(stamps().Zip(installed, Tuple.Create), pair => Assert.NotEqual(pair.Item2, pair.Item1));
            }
        }
    }
}
