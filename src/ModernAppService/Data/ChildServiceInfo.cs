using ModernAppService.Loopback;
using System;
using System.Reflection;
using System.ServiceModel;
using System.Xml.Serialization;

namespace ModernAppService.Data
{
    /// <summary>
    /// Record kept for each hosted plug-in service. Only the names, owning app, version and run
    /// type are XML-serialized; the host, status and loaded code exist only while the process runs.
    /// </summary>
    public class ChildServiceInfo
    {
        /// <summary>
        /// Service name of the service node
        /// </summary>
        public string ServiceName { get; set; }
        /// <summary>
        /// Interface name of the service node
        /// </summary>
        public string InterfaceName { get; set; }
        /// <summary>
        /// Classname of the service node
        /// </summary>
        public string ClassName { get; set; }
        /// <summary>
        /// PackageFamilyName of the service node
        /// </summary>
        public string PackageFamilyName { get; set; }
        /// <summary>
        /// Version of the service
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// ServiceRunType of the service node
        /// </summary>
        public ServiceRunType RunType { get; set; }
        /// <summary>
        /// Service host object of the service
        /// </summary>
        [XmlIgnore]
        public ServiceHost Host { get; set; }
        /// <summary>
        /// Service status of the service
        /// </summary>
        [XmlIgnore]
        public ServiceStatus Status { get; set; }
        /// <summary>
        /// Child service instance of the service
        /// </summary>
        [XmlIgnore]
        public Object ChildServiceInstance { get; set; }
        /// <summary>
        /// Child service assembly of the service
        /// </summary>
        [XmlIgnore]
        public Assembly ChildServiceAssembly { get; set; }

        /// <summary>
        /// Needed by XmlSerializer to rebuild the record; Version and RunType then keep their
        /// defaults and the ignored members stay null or default.
        /// </summary>
        public ChildServiceInfo()
        {

        }

        /// <summary>
        /// Records a service whose host already exists; Version, RunType, Status and the loaded
        /// instance and assembly are left at their defaults and must be set separately.
        /// </summary>
        public ChildServiceInfo(ServiceHost serviceHost, 
                                string serviceName, 
                                string interfaceName, 
                                string className, 
                                string packageFamilyName)
        {
            Host = serviceHost;
            ServiceName = serviceName;
            InterfaceName = interfaceName;
            ClassName = className;
            PackageFamilyName = packageFamilyName;
        }
    }
}
