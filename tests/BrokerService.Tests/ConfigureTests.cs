using Xunit;

namespace Obrotro.Cds.CdsController.Tests
{
    /// <summary>
    /// The configure command line, run as an installer or administrator runs it.
    /// </summary>
    public class ConfigureTests
    {
        [Fact]
        public void HelpPrintsEveryOptionsHelp()
        {
            using (var exe = new Exe())
            {
                var (code, output, _) = exe.Run("BrokerService.exe", "-Help");

                Assert.Equal(0, code);
                foreach (var help in new[]
                {
                    Strings.PIPCUsageTextHeader, Strings.PIPCUsageTextHelp, Strings.PIPCUsageTextShow, Strings.PIPCUsageTextLogfile,
                    Strings.PIPCUsageTextClearLogfile, Strings.PIPCUsageTextFirewall, Strings.PIPCUsageTextSdkPort, Strings.PIPCUsageTextVdaPort,
                    Strings.PIPCUsageTextStoreFrontPort, Strings.PIPCUsageTextStoreFrontTlslPort, Strings.PIPCUsageTextUninstall,
                    Strings.PIPCUsageTextUpgrade, Strings.PIPCUsageTextQuiet, Strings.PIPCUsageTextInstall
                })
                {
                    Assert.Contains(help, output);
                }
            }
        }
    }
}
