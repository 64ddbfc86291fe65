/*
 * Round-trips a ChildServiceInfo through XmlSerializer and a ServiceResult through
 * DataContractSerializer. The first round-trip shows which members survive: the names, Version and
 * RunType come back. Host, Status, the instance and the assembly come back as null or as their
 * default. The second round-trip checks that a failure result keeps its type and its message.
 */
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Serialization;
using ModernAppService.Data;
using ModernAppService.Loopback;
using Xunit;

namespace QuavilorSystemManager.Tests
{
    public class ModernAppServiceTests
    {
        [Fact]
        public void Records_KeepOnlyTheirSerializedMembers()
        {
            // The constructor needs a ServiceHost. One built on object is enough, since the test
            // only checks that the host is lost.
            ChildServiceInfo info = new ChildServiceInfo(new ServiceHost(typeof(object)), "Weather", "IWeather", "WeatherService", "Quavilor.Weather_8wekyb3d8bbwe")
            {
                Version = 3,
                RunType = ServiceRunType.OnDemand,
                Status = ServiceStatus.Running,
                ChildServiceInstance = new object(),
                ChildServiceAssembly = typeof(ChildServiceInfo).Assembly,
            };
            XmlSerializer xml = new XmlSerializer(typeof(ChildServiceInfo));
            StringWriter text = new StringWriter();
            xml.Serialize(text, info);
            ChildServiceInfo read = (ChildServiceInfo)xml.Deserialize(new StringReader(text.ToString()));

            Assert.Equal(new object[] { "Weather", "IWeather", "WeatherService", "Quavilor.Weather_8wekyb3d8bbwe", 3, ServiceRunType.OnDemand },
                new object[] { read.ServiceName, read.InterfaceName, read.ClassName, read.PackageFamilyName, read.Version, read.RunType });
            Assert.Null(read.Host);
            // Status was set to Running, so reading Stopped shows that it is not serialized and
            // falls back to the enum default.
            Assert.Equal(ServiceStatus.Stopped, read.Status);
            Assert.Null(read.ChildServiceInstance);
            Assert.Null(read.ChildServiceAssembly);

            DataContractSerializer contract = new DataContractSerializer(typeof(ServiceResult));
            MemoryStream stream = new MemoryStream();
            contract.WriteObject(stream, new ServiceResult(ServiceResultType.Failure, "service not found"));
            // Rewinding is needed after WriteObject, or ReadObject starts at the end of the stream
            // and finds no XML.
            stream.Position = 0;
            ServiceResult result = (ServiceResult)contract.ReadObject(stream);
            Assert.Equal(ServiceResultType.Failure, result.ResultType);
            Assert.Equal("service not found", result.ErrorMessage);
        }
    }
}
