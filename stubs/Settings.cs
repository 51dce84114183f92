// Stand-in for the controller's and the platform SDK's settings classes (Obrotro.Cds.Settings,
// Obrotro.Cds.Xms, Obrotro.Fma.Sdk.ServiceCommon.Settings). The controller's settings are values
// of the member's name under HKLM\Software\Obrotro\DesktopServer, else a default; the container
// settings hold what the -Run command line gave.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Obrotro.Cds.Settings
{
    internal static class SettingsRegistry
    {
        internal const string Root = @"HKEY_LOCAL_MACHINE\Software\Obrotro\DesktopServer";

        internal static int GetInt(string name, int defaultValue)
        {
            var value = Registry.GetValue(Root, name, null);
            return value is int i ? i : value is string s && int.TryParse(s, out var parsed) ? parsed : defaultValue;
        }

        internal static string GetString(string name, string defaultValue)
        {
            return Registry.GetValue(Root, name, null) as string ?? defaultValue;
        }
    }

    public static class ControllerSettings
    {
        /// <summary>The settings root in the registry.</summary>
        public static string Registry => SettingsRegistry.Root;

        public static int MinThreadPoolThreads => SettingsRegistry.GetInt(nameof(MinThreadPoolThreads), 32);

        public static int ControllerStartupRetryPeriodStartMaxMs => SettingsRegistry.GetInt(nameof(ControllerStartupRetryPeriodStartMaxMs), 10000);

        public static int ControllerStartupRetryPeriodLimitMs => SettingsRegistry.GetInt(nameof(ControllerStartupRetryPeriodLimitMs), 600000);
    }

    public static class SiteServicesSettings
    {
        public static int LeasePeriodSecs => SettingsRegistry.GetInt(nameof(LeasePeriodSecs), 120);

        public static int LeaseRefreshPollAfterFailoverSecs => SettingsRegistry.GetInt(nameof(LeaseRefreshPollAfterFailoverSecs), 10);

        public static int LeaseRefreshPollSecs => SettingsRegistry.GetInt(nameof(LeaseRefreshPollSecs), 60);

        public static int MaxShutdownTimeSecs => SettingsRegistry.GetInt(nameof(MaxShutdownTimeSecs), 30);

        public static int MaxControllerInactivitySecs => SettingsRegistry.GetInt(nameof(MaxControllerInactivitySecs), 600);
    }

    public static class CoreSettings
    {
        public static bool DisablePerformanceCounters => SettingsRegistry.GetInt(nameof(DisablePerformanceCounters), 0) != 0;
    }

    public static class LoggingSettings
    {
        public static int SlowDBAccessLogThresholdMs => SettingsRegistry.GetInt(nameof(SlowDBAccessLogThresholdMs), 2000);

        public static int SlowSdkDBAccessLogThresholdMs => SettingsRegistry.GetInt(nameof(SlowSdkDBAccessLogThresholdMs), 5000);
    }

    public static class ConnectionLeasingSettings
    {
        public static string SyncLocation => SettingsRegistry.GetString(nameof(SyncLocation), @"%ProgramData%\Obrotro\Broker\Cache\Sync");
    }

    /// <summary>
    /// The site's feature switches.
    /// </summary>
    public class FeatureToggles
    {
    }
}

namespace Obrotro.Cds.Xms
{
    /// <summary>
    /// The XML service ports, as ConfigHelper.SetXmlServicePorts writes them.
    /// </summary>
    public static class XmsSettings
    {
        public static int XmlServicesPort => Settings.SettingsRegistry.GetInt("XmlServicesPort", 80);

        public static int XmlServicesSslPort => Settings.SettingsRegistry.GetInt("XmlServicesSslPort", 443);
    }
}

namespace Obrotro.Fma.Sdk.InterServiceManager.Types
{
    public enum InterServiceManagerType
    {
        Default,
        Local,
        Remote
    }
}

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    public enum VirtualSiteManagerMode
    {
        Single,
        Multiple
    }
}

namespace Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteProvider
{
    public enum VirtualSiteProviderType
    {
        OnPremises,
        Registry
    }
}

namespace Obrotro.Fma.Sdk.ServiceCommon.Settings
{
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteProvider;

    /// <summary>
    /// The container options of this run.
    /// </summary>
    public class ServiceSettings
    {
        public static ServiceSettings Instance { get; } = new ServiceSettings();

        public InterServiceManagerType IsmType { get; set; }
        public DataStoreSettings DataStoreSettings { get; set; }
        public List<ServiceRegistrationSettings> ServiceRegistrySettings { get; } = new List<ServiceRegistrationSettings>();
        public List<ServiceDiscoverySettings> ServiceDiscoverySettings { get; } = new List<ServiceDiscoverySettings>();
        public ObrotroCloudTrustSettings ObrotroCloudTrustSettings { get; set; }
        public VirtualSiteRegistrySettings VirtualSiteRegistrySettings { get; set; }
        public VirtualSiteProviderType VirtualSiteProviderType { get; set; }
        public VirtualSiteManagerMode VirtualSiteManagerMode { get; set; }
        public bool SiteAutoEnrollmentEnabled { get; set; }
        public ushort Port { get; set; }
        public string HostAddress { get; set; }
    }

    /// <summary>A setting that names a file.</summary>
    public abstract class FileSetting
    {
        public string Path { get; internal set; }

        internal static string FullPath(string setting)
        {
            if (string.IsNullOrWhiteSpace(setting))
            {
                throw new ArgumentException("A file name is needed");
            }
            return System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(setting.Trim()));
        }
    }

    /// <summary>The data store file (the site database's replacement).</summary>
    public class DataStoreSettings : FileSetting
    {
        public static DataStoreSettings Parse(string setting) => new DataStoreSettings { Path = FullPath(setting) };
    }

    /// <summary>A service registry file that discovery reads.</summary>
    public class ServiceDiscoverySettings : FileSetting
    {
    }

    /// <summary>A service registry file that registration writes (and discovery reads).</summary>
    public class ServiceRegistrationSettings : ServiceDiscoverySettings
    {
    }

    /// <summary>Parses "file[;file...]".</summary>
    public static class ServiceRegistrationSettingsFactory
    {
        public static IEnumerable<ServiceRegistrationSettings> Parse(string setting) =>
            setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => new ServiceRegistrationSettings { Path = FileSetting.FullPath(s) }).ToList();
    }

    /// <summary>Parses "file[;file...]".</summary>
    public static class ServiceDiscoverySettingsFactory
    {
        public static IEnumerable<ServiceDiscoverySettings> Parse(string setting) =>
            ServiceRegistrationSettingsFactory.Parse(setting).Cast<ServiceDiscoverySettings>().ToList();
    }

    /// <summary>Stored only: the program does not implement the cloud trust yet.</summary>
    public class ObrotroCloudTrustSettings
    {
        public string Value { get; private set; }

        public static ObrotroCloudTrustSettings Parse(string setting) => new ObrotroCloudTrustSettings { Value = setting };
    }

    /// <summary>The virtual site registry file.</summary>
    public class VirtualSiteRegistrySettings : FileSetting
    {
        public static VirtualSiteRegistrySettings Parse(string setting) => new VirtualSiteRegistrySettings { Path = FullPath(setting) };
    }
}
