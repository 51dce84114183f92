/*
 * Sets up process-wide logging for the broker controller and hands out per-site loggers.
 * Initialize installs one transaction-id-tagged logger as both the global log and the data-access
 * layer's log, adding an external prefixer in the HA service. ForSite builds a new logger from the
 * same shared LogSource for one virtual site.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.Utilities.Transactions;

using Log = Obrotro.Fma.Sdk.Utilities.Log;

namespace Obrotro.Cds.CdsController
{
    internal static class BrokerControllerLog
    {
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "")]
        internal static void Initialize()
        {
            var logger = LogSource.WithTransactionId();
            Log.Init(logger);
            if (LhcUtils.IsHaService)
            {
                Log.ExternalPrefixer = new LhcUtils.HaPrefixer();
            }
            // The same logger instance given to Log.Init is reused here.
            DALRuntime.SetLog(logger);
            FmaTransactionScope.SetTransactionIdentifier(new byte[] { 190, 190, 190 });
        }

        internal static IFmaLog ForSite(Guid virtualSiteId, string prefix = null)
        {
            var log = LogSource.WithVirtualSiteId(virtualSiteId).WithTransactionId();
            // With a null prefix, the returned log carries only the site id and transaction id.
            if (prefix != null)
            {
                log = log.WithPrefix(prefix);
            }
            return log;
        }

        private static readonly LogSourceModule LogSource = new LogSourceModule("BrokerController", "C8549162-2B14-40e1-B644-BD921BB2FCC1");
    }
}
