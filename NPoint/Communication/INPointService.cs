/*
 * Defines the registration and update-polling contract and the data contracts that carry update
 * answers. UpdateInstructions holds one UpdateItem for software and one for configuration, plus an
 * error flag and message that GetUpdateInstructions returns to the caller unchanged.
 */
using NPoint.ModuleInterface;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace NPoint.Communication
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/NPointService")]
    public class UpdateInstructions
    {
        [DataMember]
        public UpdateItem SoftwareUpdate { get; set; }

        [DataMember]
        public UpdateItem ConfigurationUpdate { get; set; }

        [DataMember]
        public bool Error { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// These defaults mean no update and no error. DataContractSerializer does not run
        /// constructors when deserializing, so members absent from a reply stay null or false
        /// rather than taking these defaults.
        /// </summary>
        public UpdateInstructions()
        {
            SoftwareUpdate = new UpdateItem();
            ConfigurationUpdate = new UpdateItem();
            Error = false;
            ErrorMessage = string.Empty;
        }
    }

	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/NPointService")]
    public class UpdateItem
    {
        /// <summary>
        /// Signals the the client that there is a new update available. If false, there is no need to initiate an update
        /// </summary>
        [DataMember]
        public bool NewVersion { get; set; }

        /// <summary>
        /// If NewVersion is true, this link should lead to the new version's VersionFile which contains all needed information for the update
        /// </summary>
        [DataMember]
        public string VersionFileURL { get; set; }

        /// <summary>
        /// Defaults to no new version and an empty URL.
        /// </summary>
        public UpdateItem()
        {
            NewVersion = false;
            VersionFileURL = string.Empty;
        }
    }

    [ServiceContract]
    public interface INPointService
    {
        [OperationContract]
        UpdateInstructions GetUpdateInstructions(string siteID);

        /// <summary>
        /// Registers this NPoint instance with the server, declaring its sourceIDs
        /// and record version numbers.
        /// </summary>
        [OperationContract]
        bool RegisterNPoint(string componentName, string componentID, string[] sourceIDs, string nPointVersionNum, string configVersionNum, string action);
    }
}
