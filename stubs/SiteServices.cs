// Stand-in for the platform SDK's site services framework (Obrotro.Fma.Sdk.SiteServices): this
// controller holds every service's lease, runs each handler on a poll period, keeps this
// controller's heartbeat in the data store fresh and reaps the controllers whose heartbeat is old.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.SiteServices
{
    /// <summary>A service that runs once per site.</summary>
    public interface ISiteServiceHandler
    {
        string ServiceFamily { get; }
        void LeaseAcquired(int serviceId);
        void DoAction(int serviceId);
        void LeaseLost(int serviceId);
    }

    /// <summary>A component that offers site services.</summary>
    public interface ISiteServiceProvider
    {
        IEnumerable<ISiteServiceHandler> SiteServiceHandlers { get; }
    }

    public interface ISiteServiceManager
    {
        void StartServices(IEnumerable<ISiteServiceHandler> handlers);
        void StopServices();
        void ReapDeadControllers(int maxInactivitySecs);
    }

    /// <summary>
    /// The lease timings, read each time they are needed. This controller holds every lease, so
    /// only the poll period and the shutdown time matter here.
    /// </summary>
    public class FMASiteServiceSettings
    {
        public FMASiteServiceSettings(Func<int> leasePeriodSecs, Func<int> leaseRefreshPollAfterFailoverSecs, Func<int> leaseRefreshPollSecs, Func<int> maxShutdownTimeSecs)
        {
            LeaseRefreshPollSecs = leaseRefreshPollSecs;
            MaxShutdownTimeSecs = maxShutdownTimeSecs;
        }

        internal Func<int> LeaseRefreshPollSecs { get; }
        internal Func<int> MaxShutdownTimeSecs { get; }
    }

    /// <summary>
    /// The zones of the site. This controller holds every lease whatever its zone, so the
    /// stand-in needs none of them.
    /// </summary>
    public class ZoneData
    {
        public ZoneData(Func<Guid> localZone, Func<Guid> primaryZone, Func<Guid, Guid> zoneForController)
        {
        }
    }

    public sealed class SiteServiceManager : ISiteServiceManager, IConnectivityAllClear, IDisposable
    {
        private readonly Guid _controllerUid;
        private readonly string _store;
        private readonly IFmaLog _log;
        private readonly FMASiteServiceSettings _settings;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private List<ISiteServiceHandler> _handlers = new List<ISiteServiceHandler>();
        private Thread _worker;

        private SiteServiceManager(Guid controllerUid, string store, IFmaLog log, FMASiteServiceSettings settings)
        {
            _controllerUid = controllerUid;
            _store = store;
            _log = log;
            _settings = settings;
        }

        public static ISiteServiceManager Create(Guid siteId, Guid controllerUid, string connection, string prefix, ZoneData zones, IFmaLog log, FMASiteServiceSettings settings, DalContext context)
        {
            return new SiteServiceManager(controllerUid, connection, log, settings);
        }

        /// <summary>
        /// Takes every lease (LeaseAcquired), then runs each handler's DoAction every
        /// LeaseRefreshPollSecs until <see cref="StopServices"/>.
        /// </summary>
        public void StartServices(IEnumerable<ISiteServiceHandler> handlers)
        {
            _handlers = handlers.ToList();
            _stop.Reset();
            for (int id = 0; id < _handlers.Count; id++)
            {
                _log.TraceMsg($"SSM: lease acquired for {_handlers[id].ServiceFamily}");
                _handlers[id].LeaseAcquired(id + 1);
            }
            _worker = new Thread(Run) { Name = "Site Services", IsBackground = true };
            _worker.Start();
        }

        public void StopServices()
        {
            _stop.Set();
            _worker?.Join(TimeSpan.FromSeconds(_settings.MaxShutdownTimeSecs()));
            _worker = null;
            for (int id = 0; id < _handlers.Count; id++)
            {
                _log.TraceMsg($"SSM: lease lost for {_handlers[id].ServiceFamily}");
                _handlers[id].LeaseLost(id + 1);
            }
        }

        /// <summary>Removes the controllers whose heartbeat is older than maxInactivitySecs.</summary>
        public void ReapDeadControllers(int maxInactivitySecs)
        {
            var oldest = DateTime.UtcNow.AddSeconds(-maxInactivitySecs);
            DataStore.Update(_store, root =>
            {
                foreach (var dead in root.Elements("Controllers").Elements("Controller").Where(c => DataStore.ParseTimestamp((string)c.Attribute("LastHeartbeat")) < oldest).ToList())
                {
                    _log.TraceMsg($"SSM: reaping dead controller {(string)dead.Attribute("Uid")} ({(string)dead.Attribute("Dns")})");
                    dead.Remove();
                }
            });
        }

        private void Run()
        {
            do
            {
                try
                {
                    DataStore.Update(_store, root => root.Elements("Controllers").Elements("Controller")
                        .Where(c => (string)c.Attribute("Uid") == _controllerUid.ToString())
                        .ToList().ForEach(c => c.SetAttributeValue("LastHeartbeat", DataStore.Timestamp(DateTime.UtcNow))));
                }
                catch (Exception ex)
                {
                    _log.TraceErr($"SSM: heartbeat failed: {ex.Message}");
                }

                for (int id = 0; id < _handlers.Count && !_stop.WaitOne(0); id++)
                {
                    try
                    {
                        _handlers[id].DoAction(id + 1);
                    }
                    catch (Exception ex)
                    {
                        _log.TraceErr($"SSM: {_handlers[id].ServiceFamily} failed: {ex}");
                    }
                }
            }
            while (!_stop.WaitOne(TimeSpan.FromSeconds(Math.Max(1, _settings.LeaseRefreshPollSecs()))));
        }

        public void Dispose()
        {
            _stop.Set();
            _worker?.Join(TimeSpan.FromSeconds(_settings.MaxShutdownTimeSecs()));
        }
    }
}
