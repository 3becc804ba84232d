using System.Linq;
using System.Runtime.Serialization;

namespace AppCompleteGeneric
{
    /// <summary>
    /// Carries error details back to a webservice client as plain data. The Order values fix member
    /// order on the wire, so keep them stable when adding members.
    /// </summary>
    [DataContract]  // to make it serializable as return from webservice method
    // note that webservices cannot send standard .NET exceptions back to client
    public class CustomException
    {
        // Constructs
        public CustomException()
        {
            // Default constructor leaves ErrorType and ErrorDescription null; only the message is
            // filled.
            this.ErrorMessage = "Unknown error";
        }

        public CustomException(string message)
        {
            this.ErrorMessage = message;
        }
        private string errorType;

        [DataMember(Order = 0)] 
        public string ErrorType
        {
            get { return errorType; }
            set { errorType = value; }
        }

        private string errorMessage;

        [DataMember(Order = 1)]
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }

        private string errorDescription;

        [DataMember(Order = 2)]
        public string ErrorDescription
        {
            get { return errorDescription; }
            set { errorDescription = value; }
        }
    }
}
