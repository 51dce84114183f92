/*
 * Drains stored operational events in batches through the controller data layer when DoAction
 * runs, sending each to the broker as an OpEvent; the lease callbacks do nothing.
 */
using Obrotro.Cds.Controller.DAL;
using Obrotro.Fma.Sdk.SiteServices;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Cds.VirtualSites;
using Obrotro.OperationalEvents.Broker.v2;

namespace Obrotro.Cds.CdsController
{
    internal class OperationalEventsService : ISiteServiceHandler
    {
        readonly VSC _vsc;
        /// <summary>
        /// Caps how many records one fetch requests, and also tells the loop whether more may
        /// remain.
        /// </summary>
        private const int BatchSize = 100;

        internal OperationalEventsService(VSC vsc)
        {
            _vsc = vsc;
        }

        public string ServiceFamily
        {
            get { return "OperationalEventsService"; }
        }

        public void LeaseAcquired(int serviceUid)
        {
        }

        public void DoAction(int serviceUid)
        {
            IList<OpEventRecord> opEvents;
            var dal = _vsc.ControllerDal;
            // Repeats only while a fetch returns exactly BatchSize records; a shorter batch is
            // still delivered and deleted, and then the method ends.
            do
            {
                opEvents = dal.GetOperationalEvents(BatchSize);
                // An empty fetch exits before any delete call.
                if (!opEvents.Any())
                {
                    return;
                }

                foreach (var opEvent in opEvents)
                {
                    BrokerEvents.DeliverETWEvent(new OpEvent { Payload = opEvent.Payload, Type = opEvent.Type });
                }
                // Takes the largest Uid rather than the last record's, so Uids 5 through 104 in
                // any order give 104.
                var max = opEvents.Select(s => s.Uid).Max();
                dal.DeleteOperationalEvents(max);
            } while (opEvents.Count == BatchSize);
        }

        public void LeaseLost(int serviceUid)
        {
        }
    }
}
