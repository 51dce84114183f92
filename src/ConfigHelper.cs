using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel.Configuration;
using Obrotro.Cds.Xms.Multiplexer;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Config;
using Microsoft.Win32;

namespace Obrotro.Cds.CdsController
{
    /// <summary>
    ///     Helper class which exports static properties that return configuration settings read from CdsController registry.
    /// </summary>
    public static class ConfigHelper
    {
        private const string CdsControllerLicensingRegistryRoot = @"Obrotro\Licensing\";
        private const string CdsControllerRegistryRoot = @"Software\Obrotro\DesktopServer";
        private const string XmlStaIdentity = "XmlStaIdentity";
        public const string XmlServicesPort = "XmlServicesPort";
        public const string XmlServicesSslPort = "XmlServicesSslPort";
        public const int XmlServicesPortDefault = 80;
        public const int XmlServicesSslPortDefault = 443;
        private const ushort DefaultBrokerSdkPort = 80;
        private const ushort DefaultHighAvailabilitySdkPort = 89; // not configurable

        private const ushort DefaultVdaPort = 80;

        // Only used internally as part of the upgrade experience.  The controller eventually replaces this with a unique ID
        // (MachineId -> StaId) to match how the broker does things, since the broker now creates an 'MachineId' registry entry
        // and the Controller was constantly over-writing it.
        private const string MachineIdName = "MachineId";

        public static readonly string RegistrySettingsRoot = (Registry.LocalMachine.Name + @"\" + CdsControllerRegistryRoot);
        public static readonly string RegistryStateRoot = (Registry.LocalMachine.Name + @"\Software\Obrotro\Broker\Service\State");

        /// <summary>
        /// A cached list of all configured VDA and SDK services (excluding XmlServices like console "?Auth/Service.asmx")
        /// </summary>
        private static List<ServiceElement> services = LoadServices();
        public static IList<ServiceElement> Services { get { return services; } }
        /// <summary>
        /// Ports are recomputed after the services list because GetWcfServicePort reads the
        /// Services property.
        /// </summary>
        public static void InvalidateServiceConfiguration()
        {
            services = LoadServices();
            sdkPort = GetWcfServicePort(false);
            vdaPort = GetWcfServicePort(true);
        }
        private static List<ServiceElement> LoadServices()
        {
            // ServiceModelSectionGroup supports parsing service config of both VDA and SDK services
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var modelGroup = ServiceModelSectionGroup.GetSectionGroup(config);
            if (modelGroup != null)
            {
                return modelGroup.Services.Services.Cast<ServiceElement>().ToList();
            }

            return new List<ServiceElement>();
        }

        #region LicensingRegistryRoots
        
        private static string LicensingRegistryCommonRoot
        {
            get
            {
                string root = Registry.LocalMachine.Name + @"\Software\";
                // IntPtr.Size is 8 only in a 64-bit process, so this tests the process bitness
                // rather than the OS. A 32-bit process on a 64-bit OS skips Wow6432Node.
                if (IntPtr.Size == 8)       // 64-bit OS
                {
                    root += @"Wow6432Node\";
                }
                return root;
            }
        }

        /// <summary>
        /// Each call builds a fresh sequence of three roots, e.g.
        /// "...\Software\Wow6432Node\Obrotro\Licensing\XDT" in a 64-bit process.
        /// </summary>
        public static IEnumerable<string> LicensingRegistryRoots { get { return new[] { "XDT", "MPS", "CVAP" }.Select(s => LicensingRegistryCommonRoot + CdsControllerLicensingRegistryRoot + s); } }

        #endregion

        #region Firewall

        public static string FirewallRuleName { get { return Strings.FirewallName; } }

        public static HashSet<ushort> FirewallPorts
        {
            get
            {
                // Ports that are equal, such as SDK and VDA both on 80, collapse into one entry in
                // the set.
                return new HashSet<ushort>(new[] { SdkPort, VdaPort, XmlPort, XmlTlsPort });
            }
        }

        #endregion

        /// <summary>
        /// Get the port that the BrokerService should be listening for requests
        /// </summary>
        public static IList<ComponentUrl> HttpUrls
        {
            get
            {
                var urls = new List<ComponentUrl>();
                // WCF services use a single port, chosen by service type. XML services below are
                // registered on both the HTTP and TLS ports.
                urls.AddRange(Services.Select(s => new ComponentUrl(s.IsVdaService() ? VdaPort : SdkPort, s.Address().AbsolutePath, false)));
                urls.AddRange(XmlMultiplexer.XmlServices.Select(s => new ComponentUrl(XmlPort, XmlTlsPort, s.UrlSubstring)));
                return urls;
            }
        }
        public static ushort SdkPort { get { return sdkPort; } }
        private static ushort sdkPort = GetWcfServicePort(false);

        public static ushort VdaPort { get { return vdaPort; } }
        private static ushort vdaPort = GetWcfServicePort(true);

        /// <summary>
        /// Unlike SDK and VDA ports, XML ports are read from the registry on every access, so
        /// changes take effect without invalidation.
        /// </summary>
        public static ushort XmlPort { get { return GetXmlServicePort(true); } }
        public static ushort XmlTlsPort { get { return GetXmlServicePort(false); } }

        /// <summary>
        /// With no matching service configured, a VDA port falls back to 80; an SDK port falls back
        /// to 89 under the HA service and to 80 otherwise.
        /// </summary>
        private static ushort GetWcfServicePort(bool vda)
        {
            var service = Services.FirstOrDefault(s => s.IsVdaService() == vda);
            var @default = LhcUtils.IsHaService ? DefaultHighAvailabilitySdkPort : DefaultBrokerSdkPort;
            // The cast to ushort keeps only the low 16 bits, so an address port above 65535 would
            // wrap rather than fail.
            return service == null ? (vda ? DefaultVdaPort : @default) : (ushort)service.Address().Port;
        }

        public static bool IsVdaService(this ServiceElement service)
        {
            // All v2 services have a single endpoint which is either a known vda contract, or a normal SDK one.
            // This saves unpacking service.Address.AbsolutePath.
            return service.Endpoints[0].Contract.StartsWith("Obrotro.Cds.Protocol.Controller", StringComparison.OrdinalIgnoreCase);
        }
        public static Uri Address(this ServiceElement service)
        {
            return service.Endpoints[0].Address;
        }

        private static ushort GetXmlServicePort(bool http)
        {
            string portName = http ? XmlServicesPort : XmlServicesSslPort;
            int defaultPort = http ? XmlServicesPortDefault : XmlServicesSslPortDefault;
            // Any registry value that is missing or not stored as an int yields the default. For
            // example, a string "8080" gives 80 for HTTP and 443 for TLS.
            return (ushort)((RegistryHelper.RegistryGetValue(RegistrySettingsRoot, portName) as int?) ?? defaultPort);
        }

        public static void SetStaId()
        {
            var root = RegistrySettingsRoot;

            // Only Ethernet adapters that are up count. With none, neither the STA ID nor
            // MachineId is written.
            var interfaces = GetNetworkInterfaceAddresses();
            if (interfaces.Count < 1)
            {
                Log.TraceErr("No Ethernet network interfaces found - not setting STA id");
                return;
            }
            var oldMachineId = GetOldMachineId();
            var oldMachineIdExists = oldMachineId != null;
            var oldMachineNotFound = !interfaces.Any(a => a == oldMachineId);

            // STA Id has not been generated yet or VM got cloned
            if ((RegistryHelper.RegistryGetValue(root, XmlStaIdentity) == null) || oldMachineIdExists && oldMachineNotFound)
            {
                // Random.Next(999999999) returns 0 to 999999998, so the ID runs from "STA0" to
                // "STA999999998" with no zero padding.
                string randomStaId = string.Format(CultureInfo.InvariantCulture, "STA{0}", new Random().Next(999999999));
                RegistryHelper.RegistrySetValue(root, XmlStaIdentity, randomStaId);
            }

            // There was nothing in the registry to upgrade from
            var aValidAddress = interfaces.FirstOrDefault();
            // This runs when no MachineId exists or the stored one matches no adapter. It writes
            // the first adapter's MAC, so the next call sees a match and keeps the current STA ID.
            if ((aValidAddress != null) && (!oldMachineIdExists || oldMachineNotFound))
            {
                // What this will do is initialize the old MachineId field so we have a STA enabled migration. The old MachineId
                // field will remain there and doesn't get read any more but will allow someone to rollback to a
                // previous version of the broker if they choose.
                RegistryHelper.RegistrySetValue(root, MachineIdName, aValidAddress);
            }
        }

        /// <remarks>
        /// NOTE: This is only used in a migration scenario on the upgrade path. It does not reflect whats on the machine
        /// </remarks>
        private static string GetOldMachineId()
        {
            return RegistryHelper.RegistryGetValue(RegistrySettingsRoot, MachineIdName) as string;
        }

        private static List<string> GetNetworkInterfaceAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => (x.NetworkInterfaceType == NetworkInterfaceType.Ethernet) && x.OperationalStatus == OperationalStatus.Up)
            .Select(x => x.GetPhysicalAddress().ToString()).ToList();
        }

        /// <summary>
        /// This function is only here, for use by the installer tool - i.e. the wizard and remote
        /// service post instalation
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void SetXmlServicePorts(int port, int sslPort)
        {
            RegistryHelper.RegistrySetValue(RegistrySettingsRoot, XmlServicesPort, port);
            RegistryHelper.RegistrySetValue(RegistrySettingsRoot, XmlServicesSslPort, sslPort);
        }
    }
}
