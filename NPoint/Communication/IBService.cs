/*
 * Declares the WCF contract the client calls on both the buffered and the streaming endpoint. It
 * covers whole-transaction transfer, status and error reporting, and the chunked upload session.
 * Every operation reports success as a bool and returns server error text through its ref error
 * parameter.
 */
using System.ServiceModel;
using Solneno.B2BService;

namespace NPoint.Communication {
  [ServiceContract]
  public interface IBService
  {
    [OperationContract]
    bool SetTransaction(string sXDCString, RemoteFileInfo fiTransactionBuffer, RemoteFileInfo[] arrAttachments, ref string sErr);
    /// <summary>
    /// sXDCString is both the request, which identifies the site, and the reply carrying the XDC of
    /// the returned transaction.
    /// </summary>
    [OperationContract]
    bool GetTransaction(ref string sXDCString, ref RemoteFileInfo fiTransactionBuffer, ref RemoteFileInfo[] arrAttachments, ref string sErr);
    [OperationContract]
    bool SetStatus(string sXDCString, bool bStatus, string sDescirption, ref string sErr);
    [OperationContract]
    bool GetStatus(ref string sXDCString, ref bool bStatus, ref string sDescirption, ref string sErr);
    [OperationContract]
    bool SetStatusRequest(string sSourceID, string sTargetID, string sTransactionID, ref string sErr);
    [OperationContract]
    bool SetError(string sSourceID, string sTargetID, string sTransactionID, string sComponentName, string sErrorXml, ref string sErr);

    /// <summary>
    /// Chunked calls are keyed by sessionId. B2BHttpClient drives them in the order Begin,
    /// SetAttachmentMetadata, UploadChunk for each chunk, then Commit, or Cancel on failure.
    /// </summary>
    [OperationContract]
    bool BeginChunkedTransaction(string sessionId, string xdcString, long totalSize, ref string error);

    [OperationContract]
    bool UploadChunk(string sessionId, int chunkIndex, int totalChunks, byte[] chunkData, ref string error);

    [OperationContract]
    bool CommitChunkedTransaction(string sessionId, ref string error);

    [OperationContract]
    bool CancelChunkedTransaction(string sessionId, ref string error);

    /// <summary>
    /// Sends metadata about attachments in the chunked transaction stream.
    /// Must be called after BeginChunkedTransaction but before CommitChunkedTransaction.
    /// This allows the server to properly separate transaction and attachment bytes during reassembly.
    /// </summary>
    [OperationContract]
    bool SetAttachmentMetadata(string sessionId, string attachmentMetadataJson, ref string error);
    [OperationContract]
    bool AddTransaction2InnerQueue(string sSourceID, string sTargetID, string sTransactionID, RemoteFileInfo fiTransactionBuffer, RemoteFileInfo[] arrAttachments, string sRowOID, string sTransactionType, string sSession, ref string sErr);
  }

}
