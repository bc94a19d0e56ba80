/*
 * Service contract for the host's Backup call; each session carries an IBuEngCallbacks channel
 * back to the caller.
 */
using System.ServiceModel;

namespace IBuEngHost
{
    // the backup engine's service that IDP calls on net.pipe://localhost/PipeIDP
    [ServiceContract(CallbackContract = typeof(IBuEngCallbacks))]
    public interface IBuEngWCFInterface
    {
        [OperationContract]
        void Backup(string sourcePath, string backupPath);
    }
}
