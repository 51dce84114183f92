using System;
using System.ServiceModel.Dispatcher;
using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Cds.CdsController
{
    /// <summary>
    /// Catches the exceptions that WCF raises on its own threads, so they are traced rather than
    /// ending the process.
    /// </summary>
    internal class UnhandledWcfExceptionHandler : ExceptionHandler
    {
        public override bool HandleException(Exception exception)
        {
            Log.TraceErr("Unhandled WCF exception: {0}", exception);
            return true;
        }
    }
}
