using System.Diagnostics.CodeAnalysis;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.SiteServices;
using Obrotro.Cds.VirtualSites;
using Obrotro.Cds.Controller.DAL;
using Obrotro.Cds.Settings;
using Obrotro.Fma.Sdk.Utilities.Config;

namespace Obrotro.Cds.CdsController
{
    /// <summary>
    /// Site service which periodically refreshes the Controller name cache
    /// </summary>
    internal class ControllerNameCacheRefresh : ISiteServiceHandler
    {
        private readonly IControllerDAL _dal;

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerNameCacheRefresh"/> class.
        /// </summary>
        internal ControllerNameCacheRefresh(IControllerDAL dal)
        {
            _dal = dal;
        }

        public string ServiceFamily { get { return "ControllerNameCacheRefresh"; } }
        public void LeaseAcquired(int serviceId)
        {
        }
        /// <summary>
        /// Each scheduled run rebuilds the controller name cache through the DAL. Exceptions
        /// propagate to the site service host.
        /// </summary>
        public void DoAction(int serviceId)
        {
            _dal.RefreshNameCache();
        }
        public void LeaseLost(int serviceId)
        {
        }
    }

    /// <summary>
    /// Site service which periodically reaps non-contactable controllers from the site
    /// </summary>
    internal class SSMControllerReaper : ISiteServiceHandler
    {
        private readonly VSC _vsc;

        /// <summary>
        /// Initializes a new instance of the <see cref="SSMControllerReaper"/> class.
        /// </summary>
        internal SSMControllerReaper(VSC vsc)
        {
            _vsc = vsc;
        }

        public string ServiceFamily { get { return "ControllerReaper"; } }
        /// <summary>
        /// No per-lease state is kept, so acquiring or losing the lease needs no action.
        /// </summary>
        public void LeaseAcquired(int serviceId)
        {
        }
        public void DoAction(int serviceId)
        {
            // Controllers are reaped once they stay inactive longer than the configured number of
            // seconds.
            try
            {
                _vsc.Ssm.ReapDeadControllers(SiteServicesSettings.MaxControllerInactivitySecs);
            }
            catch (DALReaperActionDeferredException)
            {}
        }
        public void LeaseLost(int serviceId)
        {
        }
    }
}
