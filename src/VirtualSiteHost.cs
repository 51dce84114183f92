using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Cds.VirtualSites;

namespace Obrotro.Cds.CdsController
{
    /// <summary>
    /// Instantiates VSC objects.
    /// </summary>
    public class VirtualSiteHost : IVirtualSiteHost
    {
        private IControllerExternalAccess _controllerAccess;
        /// <summary>
        /// The constructor.
        /// </summary>
        public VirtualSiteHost(IControllerExternalAccess controllerAccess)
        {
            _controllerAccess = controllerAccess;
        }

        /// <summary>
        /// Start a VSC.
        /// </summary>
        /// <param name="virtualSiteDescriptor">Virtual site descriptor</param>
        /// <param name="ism">Inter-service manager</param>
        /// <returns>A reference to the VirtualSiteContext object, which is used for toplevel exception handling, logging and diagonstic purposes.</returns>
        public VirtualSiteContext Start(IVirtualSiteDescriptor virtualSiteDescriptor, IInterServiceManager ism)
        {
            var vsc = CreateVSC(virtualSiteDescriptor, ism);
            // The access object is assigned after construction, so nothing inside the VSC
            // constructor can use it.
            vsc.ControllerAccess = _controllerAccess;
            // The static field is overwritten on every start, so with several sites it only ever
            // holds the most recent one.
            VSC.TheOneTrueVsc = vsc;
            return vsc;
        }

        private static VSC CreateVSC(IVirtualSiteDescriptor virtualSiteDescriptor, IInterServiceManager ism)
        {
            return new VSC(virtualSiteDescriptor, ism);
        }

        /// <summary>
        /// Stop a VSC. Invoke <see cref="VirtualSiteContext.Dispose()"/>
        /// </summary>
        /// <param name="virtualSiteContext">The virtual site context</param>
        public void Stop(VirtualSiteContext virtualSiteContext)
        {
            // The context is disposed but not cleared from VSC.TheOneTrueVsc, so that field may
            // still point to the disposed context.
            virtualSiteContext.Dispose();
        }
    }
}
