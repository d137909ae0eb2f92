/*
 * Categories of failed operation used to group tracked errors.
 */
namespace Solneno.NPoint.ErrorMessaging {
    public enum OperationType { Communication = 0, DiskRead, DiskWrite, ServerProcessing, ProcessManagement };
}
