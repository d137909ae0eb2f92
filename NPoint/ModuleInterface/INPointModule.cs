/*
 * Declares the error categories used in error reports, and the WCF contract through which a
 * running module is told to stop or to check a directory's write access.
 */
namespace NPoint.ModuleInterface {
  using System.ServiceModel;

  /// <summary>
  /// GetErrorXml writes these names as text into the error XML, so renaming a member changes the
  /// reports.
  /// </summary>
  public enum ErrorType
  {
    Information,
    ErrorAndSend,
    ErrorDontSend,
    ComunicationError,
    ConsoleError,
    FatalError
  }

  [ServiceContract]
  public interface INPointModule
  {
    /// <summary>
    /// One-way, so the caller does not wait for the module to finish stopping.
    /// </summary>
    [OperationContract(IsOneWay=true)]
    void ShutDown();
    [OperationContract]
    bool ValidateDirectory(string directoryPath, bool isDirectoryValid);
  }
}
