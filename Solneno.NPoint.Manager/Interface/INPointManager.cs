/*
 * Control contract of the NPoint Manager, served on its named pipe (ManagerServiceAddress) and
 * called by NPointConfigurationManager. This one source is compiled into both programs.
 */
using System.ServiceModel;

namespace Solneno.NPoint.Manager.Interface
{
    [ServiceContract]
    public interface INPointManager
    {
        /// <summary>Stops the workers, re-reads the settings file, starts them again and registers.</summary>
        [OperationContract]
        bool RefreshService();

        /// <summary>Runs an update check now.</summary>
        [OperationContract]
        bool UpdateNow();
    }
}
