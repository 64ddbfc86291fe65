/*
 * Defines the data shapes exchanged with the server: a general response, an error record, a device
 * description and the heartbeat configuration. Every property is a string, so values such as
 * retryPeriod or cycle must be parsed by the code that reads them.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace TalroZa.SellOut
{
    /// <summary>
    /// DataMember uses each property name as its wire name, so renaming a property changes the
    /// field it binds to. For example, access_token binds only to a field literally named
    /// access_token.
    /// </summary>
    [DataContract]
    public class Response
    {
        [DataMember]
        public string type { get; set; }

        [DataMember]
        public string resultCode { get; set; }

        [DataMember]
        public string resultMessage { get; set; }

        [DataMember]
        public string name { get; set; }

        /// <summary>
        /// code, message and retryPeriod repeat ErrorVO's members, so one Response can carry either
        /// a result or an error.
        /// </summary>
        [DataMember]
        public string code { get; set; }

        [DataMember]
        public string message { get; set; }

        [DataMember]
        public string retryPeriod { get; set; }

        [DataMember]
        public string access_token { get; set; }
    }

    /// <summary>
    /// Every member is an unvalidated string, so formats depend on whoever fills the object.
    /// </summary>
    [DataContract]
    public class DeviceVO
    {
        [DataMember]
        public string deviceModelName { get; set; }

        [DataMember]
        public string deviceID { get; set; }

        [DataMember]
        public string secondDeviceID { get; set; }

        [DataMember]
        public string uniqueNumber { get; set; }

        [DataMember]
        public string serialNumber { get; set; }

        [DataMember]
        public string customerCode { get; set; }

        [DataMember]
        public string mccByNetwork { get; set; }

        [DataMember]
        public string mncByNetwork { get; set; }

        [DataMember]
        public string mccBySIM { get; set; }

        [DataMember]
        public string mncBySIM { get; set; }

        [DataMember]
        public string mccByDevice { get; set; }

        [DataMember]
        public string deviceNetworkType { get; set; }

        [DataMember]
        public string deviceNetworkCellInfo { get; set; }

        [DataMember]
        public string deviceNetworkLocationAreaInfo { get; set; }

        [DataMember]
        public string fingerPrint { get; set; }

        [DataMember]
        public string fwVersion { get; set; }

        [DataMember]
        public string clientVersion { get; set; }

        [DataMember]
        public string eulaVersion { get; set; }

        [DataMember]
        public string networkBearer { get; set; }

        [DataMember]
        public string rooting { get; set; }

        [DataMember]
        public string omcCode { get; set; }

        [DataMember]
        public string omcVersion { get; set; }
    }

    /// <summary>
    /// XmlSerializer reads xmlns as an XML attribute and the other four as child elements of the
    /// same names. The DataContract serializers skip these properties, since none of them carries
    /// DataMember.
    /// </summary>
    [DataContract]
    public class DeviceHeartbeatConfVO
    {
        [XmlAttribute]
        public string xmlns { get; set; }

        [XmlElement]
        public string cycle { get; set; }

        [XmlElement]
        public string timeRangeFrom { get; set; }

        [XmlElement]
        public string timeRangeTo { get; set; }

        [XmlElement]
        public string serviceURL { get; set; }
    }

    /// <summary>
    /// Holds the same three error members as Response, as a standalone record.
    /// </summary>
    [DataContract]
    public class ErrorVO
    {
        [DataMember]
        public string code { get; set; }

        [DataMember]
        public string message { get; set; }

        [DataMember]
        public string retryPeriod { get; set; }

    }
}
