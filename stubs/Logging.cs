// Stand-in for the platform SDK's logging, transaction, registry-debug and platform pieces
// (Obrotro.Fma.Sdk.Utilities.Logging, .Transactions, Obrotro.Fma.Sdk.Registry, .Platform).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Fma.Sdk.Utilities.Transactions;

namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>
    /// A trace log that marks its lines with where they come from.
    /// </summary>
    public interface IFmaLog
    {
        void TraceMsg(string text);
        void TraceErr(string text);
        IFmaLog WithPrefix(string prefix);
        IFmaLog WithTransactionId();
    }

    /// <summary>
    /// The log of one module: each line carries the module name, the virtual site id, a prefix
    /// and the transaction marker, and is written through <see cref="Log"/>.
    /// </summary>
    public class LogSourceModule : IFmaLog
    {
        private readonly string _name;
        private readonly Guid? _siteId;
        private readonly string _prefix;
        private readonly bool _transaction;

        public LogSourceModule(string name, string moduleId) : this(name, null, null, false)
        {
        }

        private LogSourceModule(string name, Guid? siteId, string prefix, bool transaction)
        {
            _name = name;
            _siteId = siteId;
            _prefix = prefix;
            _transaction = transaction;
        }

        public LogSourceModule WithVirtualSiteId(Guid siteId) => new LogSourceModule(_name, siteId, _prefix, _transaction);

        public IFmaLog WithTransactionId() => new LogSourceModule(_name, _siteId, _prefix, true);

        public IFmaLog WithPrefix(string prefix) => new LogSourceModule(_name, _siteId, prefix, _transaction);

        public void TraceMsg(string text) => Log.Write(false, Decorate(text));

        public void TraceErr(string text) => Log.Write(true, Decorate(text));

        private string Decorate(string text)
        {
            var marks = "[" + _name + "]";
            if (_siteId.HasValue)
            {
                marks += " [Site " + _siteId.Value + "]";
            }
            if (_transaction && FmaTransactionScope.TransactionIdentifier != null)
            {
                marks += " [Tx " + BitConverter.ToString(FmaTransactionScope.TransactionIdentifier).Replace("-", string.Empty) + "]";
            }
            return marks + " " + _prefix + text;
        }
    }

    /// <summary>
    /// Stand-in for the OS event log: appends each event to the file that the given configuration
    /// names for the log (its appSettings value under the log's name, relative to that file).
    /// </summary>
    public class FmaEventLogger
    {
        private static readonly object FileLock = new object();
        private readonly string _source;
        private readonly string _file;

        public FmaEventLogger(string logName, string source, Configuration configuration)
        {
            _source = source;
            var setting = configuration.AppSettings.Settings[logName];
            if (setting == null || string.IsNullOrEmpty(setting.Value))
            {
                throw new ConfigurationErrorsException("No file is configured for the event log " + logName);
            }
            _file = Path.Combine(Path.GetDirectoryName(configuration.FilePath), setting.Value);
        }

        public void TraceEvent(LogEventArgs eventArgs)
        {
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3} {4}",
                DateTime.Now, _source, eventArgs.Level, eventArgs.EventId, eventArgs.Text);
            lock (FileLock)
            {
                File.AppendAllText(_file, line + Environment.NewLine);
            }
        }
    }
}

namespace Obrotro.Fma.Sdk.Utilities.Transactions
{
    /// <summary>
    /// Holds the marker of the transactions this process starts.
    /// </summary>
    public static class FmaTransactionScope
    {
        internal static byte[] TransactionIdentifier { get; private set; }

        public static void SetTransactionIdentifier(byte[] identifier)
        {
            TransactionIdentifier = identifier;
        }
    }
}

namespace Obrotro.Fma.Sdk.Registry
{
    /// <summary>
    /// Waits for a debugger when the registry value WaitForDebugger (non-zero) under
    /// HKLM\RegistryPath asks for it.
    /// </summary>
    public static class DebugSupport
    {
        public static string RegistryPath { get; set; }

        public static void WaitForDebuggerAttached()
        {
            var value = RegistryPath == null ? null : Microsoft.Win32.Registry.GetValue(Microsoft.Win32.Registry.LocalMachine.Name + @"\" + RegistryPath, "WaitForDebugger", null);
            if (value is int wait && wait != 0)
            {
                while (!Debugger.IsAttached)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Obrotro.Fma.Sdk.Platform
{
    /// <summary>
    /// Registry of the factories of platform services.
    /// </summary>
    public static class Abstractions
    {
        private static readonly Dictionary<Type, Delegate> Factories = new Dictionary<Type, Delegate>();

        public static void Register<T>(Func<T> factory)
        {
            lock (Factories)
            {
                Factories[typeof(T)] = factory;
            }
        }
    }
}
