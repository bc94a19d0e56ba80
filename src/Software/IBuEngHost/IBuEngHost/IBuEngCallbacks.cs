/*
 * Declares the one-way callback through which the service reports a logged exception to its duplex
 * client.
 */
using System.ServiceModel;

namespace IBuEngHost
{
    // callbacks to IDP; one-way, so that the service can call them while IDP's call still runs
    public interface IBuEngCallbacks
    {
        [OperationContract(IsOneWay = true)]
        void backupEngine_OnException(string msg, string exceptionType, string callContext);
    }
}
