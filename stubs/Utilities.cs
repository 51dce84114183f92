// Stand-in for the platform SDK's utility library (Obrotro.Fma.Sdk.Utilities): tracing, process
// facts, command-line parsing, listening URLs, and the OS's HTTP URL reservations and firewall,
// whose state this stand-in keeps in the (Mono) registry.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.Utilities.Serialization
{
}

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>
    /// The process-wide trace log. Lines are timestamped and appended to the file named by the
    /// exe config's LogFileName app setting; an empty or missing setting writes nothing.
    /// </summary>
    public static class Log
    {
        private static readonly object FileLock = new object();
        private static IFmaLog _log;

        /// <summary>Adds the HA service's mark to every line when set.</summary>
        public static LhcUtils.HaPrefixer ExternalPrefixer { get; set; }

        public static void Init(IFmaLog log)
        {
            _log = log;
        }

        public static void TraceMsg(string format, params object[] args)
        {
            Trace(false, format, args);
        }

        public static void TraceErr(string format, params object[] args)
        {
            Trace(true, format, args);
        }

        public static void TraceEntryExit(string format, params object[] args)
        {
            Trace(false, format, args);
        }

        private static void Trace(bool error, string format, object[] args)
        {
            var text = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            if (_log == null)
            {
                Write(error, text);
            }
            else if (error)
            {
                _log.TraceErr(text);
            }
            else
            {
                _log.TraceMsg(text);
            }
        }

        /// <summary>
        /// Appends one line to the log file; used by every IFmaLog.
        /// </summary>
        internal static void Write(bool error, string text)
        {
            string file;
            try
            {
                file = ConfigurationManager.AppSettings["LogFileName"];
            }
            catch (ConfigurationErrorsException)
            {
                return;
            }

            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}{4}",
                DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, ExternalPrefixer?.Prefix, error ? "ERROR: " : string.Empty, text);
            lock (FileLock)
            {
                try
                {
                    File.AppendAllText(Environment.ExpandEnvironmentVariables(file), line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Facts about the running service.
    /// </summary>
    public static class LhcUtils
    {
        /// <summary>True when the entry executable is HighAvailabilityService.exe.</summary>
        public static bool IsHaService
        {
            get
            {
                var entry = Assembly.GetEntryAssembly();
                return entry != null && string.Equals(Path.GetFileName(entry.Location), "HighAvailabilityService.exe", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Set by the environment variable FMA_IS_CLOUD_CONNECTOR (true or 1).</summary>
        public static bool IsCloudConnector => FmaEnv.Flag("FMA_IS_CLOUD_CONNECTOR");

        public static string PerfMonCategory => IsHaService ? "Obrotro High Availability Service" : "Obrotro Broker Service";

        /// <summary>
        /// Marks the trace lines of the HA service.
        /// </summary>
        public class HaPrefixer
        {
            public string Prefix => "[HA] ";
        }
    }

    /// <summary>
    /// The hosting environment, from the environment variables FMA_IS_CLOUD and FMA_IS_ONPREM.
    /// </summary>
    public static class FmaEnv
    {
        public static bool IsCloud => Flag("FMA_IS_CLOUD");

        public static bool IsOnPrem => Flag("FMA_IS_ONPREM");

        internal static bool Flag(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return value != null && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The URLs a service listens on: http://+:port/path/ and, for a TLS port, https://+:port/path/.
    /// </summary>
    public class ComponentUrl
    {
        public ComponentUrl(ushort port, string path, bool https)
        {
            Urls = new[] { Build(https, port, path) };
        }

        public ComponentUrl(ushort httpPort, ushort httpsPort, string path)
        {
            Urls = new[] { Build(false, httpPort, path), Build(true, httpsPort, path) };
        }

        public IList<string> Urls { get; }

        private static string Build(bool https, ushort port, string path)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}://+:{1}/{2}/", https ? "https" : "http", port, (path ?? string.Empty).Trim('/'));
        }

        public override string ToString() => string.Join(" ", Urls);
    }

    /// <summary>
    /// Stand-in for the OS's HTTP URL reservations: each reserved URL is a value under
    /// HKLM\SYSTEM\CurrentControlSet\Services\HTTP\Parameters\UrlAclInfo holding its SDDL.
    /// </summary>
    public class HttpApi : IDisposable
    {
        internal const string UrlAclKey = @"SYSTEM\CurrentControlSet\Services\HTTP\Parameters\UrlAclInfo";

        public void SafeReserveUrls(IEnumerable<ComponentUrl> urls, string sddl)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(UrlAclKey))
            {
                foreach (var url in urls.SelectMany(u => u.Urls))
                {
                    Log.TraceMsg("HttpApi: reserving {0} for {1}", url, sddl);
                    key.SetValue(url, sddl);
                }
            }
        }

        public void SafeRemoveUrls(IEnumerable<ComponentUrl> urls, string sid)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(UrlAclKey, true))
            {
                foreach (var url in urls.SelectMany(u => u.Urls))
                {
                    var sddl = key?.GetValue(url) as string;
                    if (sddl != null && sddl.Contains(sid))
                    {
                        Log.TraceMsg("HttpApi: removing {0} of {1}", url, sid);
                        key.DeleteValue(url, false);
                    }
                }
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Stand-in for the OS firewall: each rule is a value naming its TCP ports under
    /// HKLM\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules.
    /// </summary>
    public static class Firewall
    {
        internal const string RulesKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";

        public static void SetPortExclusions(string rule, IEnumerable<ushort> ports)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RulesKey))
            {
                key.SetValue(rule, "TCP:" + string.Join(",", ports.OrderBy(p => p)));
            }
        }

        public static void RemovePortExclusions(string rule)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RulesKey, true))
            {
                key?.DeleteValue(rule, false);
            }
        }
    }

    /// <summary>
    /// The running OS's name and version.
    /// </summary>
    public static class OSVersionUtil
    {
        public static string OSVersion => Environment.OSVersion.Platform.ToString();

        public static string OSVersionNumber => Environment.OSVersion.Version.ToString();
    }

    [Serializable]
    public class ComponentFailException : Exception
    {
        public ComponentFailException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One event-log entry.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(int eventId, string level, string source, string text)
        {
            EventId = eventId;
            Level = level;
            Source = source;
            Text = text;
        }

        public int EventId { get; }
        public string Level { get; }
        public string Source { get; }
        public string Text { get; }
    }

    public interface ITimerFactory2
    {
    }

    public class Win32TimerFactory : ITimerFactory2
    {
    }

    public interface IRetryAlgorithm
    {
        int NextRetryTimeout(Exception ex);
        void Reset();
    }

    /// <summary>
    /// The first delay is random in [firstMin, firstMax]; each later one doubles, up to limit.
    /// </summary>
    public class SimpleBinaryExponentialRetryAlgorithm : IRetryAlgorithm
    {
        private static readonly Random Random = new Random();
        private readonly int _firstMin;
        private readonly int _firstMax;
        private readonly int _limit;
        private int _current;

        public SimpleBinaryExponentialRetryAlgorithm(int firstMin, int firstMax, int limit)
        {
            _firstMin = firstMin;
            _firstMax = firstMax;
            _limit = limit;
        }

        public int NextRetryTimeout(Exception ex)
        {
            lock (Random)
            {
                _current = _current == 0 ? Random.Next(_firstMin, _firstMax + 1) : (int)Math.Min((long)_current * 2, _limit);
            }
            return Math.Min(_current, _limit);
        }

        public void Reset()
        {
            _current = 0;
        }
    }
}
