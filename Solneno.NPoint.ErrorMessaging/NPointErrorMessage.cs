/*
 * Holds a tracked error's operation type, parameter and message text, and serves as the key of the
 * engine's error table. Equals and the hash code use only operation type and parameter, so table
 * lookups match whatever the message text is.
 */
namespace Solneno.NPoint.ErrorMessaging {
    internal class NPointErrorMessage {
        public OperationType OperationType { get; set; }
        public string ErrorParameter { get; set; }
        public string Message { get; set; }

        public NPointErrorMessage(OperationType operationType, string errorParameter, string message) {
            OperationType = operationType;
            ErrorParameter = errorParameter;
            Message = message;
        }

        public override int GetHashCode() {
            return OperationType.GetHashCode() + ErrorParameter.GetHashCode();
        }
        public override bool Equals(object obj) {
            NPointErrorMessage tempObj = (NPointErrorMessage)obj;
            return (OperationType == tempObj.OperationType && ErrorParameter == tempObj.ErrorParameter);
        }
    }
}
