using System.Runtime.Serialization;
using System.ServiceModel;

namespace ModernAppService.Loopback
{
    /// <summary>
    /// Sent over WCF as a data contract, so only ErrorMessage and ResultType reach the caller;
    /// there is no parameterless constructor, so every result must state its outcome and message
    /// together.
    /// </summary>
    [DataContract]
    public class ServiceResult
    {
        /// <summary>
        /// Error massage of service result
        /// </summary>
        [DataMember]
        public string ErrorMessage { get; set; }
        /// <summary>
        /// ResultType of service result
        /// </summary>
        [DataMember]
        public ServiceResultType ResultType { get; set; }

        /// <summary>
        /// ServiceResult constructor
        /// </summary>
        /// <param name="resultType">ResultType of service result</param>
        /// <param name="errorMessage">Error massage of service result</param>
        public ServiceResult(ServiceResultType resultType, string errorMessage)
        {
            ResultType = resultType;
            ErrorMessage = errorMessage;
        }
    }
}
