/*
 * Categories of failed operation used to group tracked errors.
 */
namespace Solneno.NPoint.ErrorMessaging {
    public enum OperationType { Communication = 0, DiskRead, DiskWrite, ServerProcessing, ProcessManagement,
        B2B, CleanUpOutgoingBackup, File, Folder, GetConfiguration, ModuleError, NetAmbassador, Network, RegisterNPoint, ServiceReachable, StartProcess, Stream };
}
