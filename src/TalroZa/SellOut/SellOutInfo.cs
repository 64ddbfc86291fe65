/*
 * Static server address, credentials and request paths that SellOutManager joins into registration
 * and heartbeat URLs and signatures.
 */
namespace TalroZa.SellOut
{
    public class SellOutInfo
    {
        public static string serverUrl = "https://device-registry.example";
        public static string serverId = "YOUR_SERVER_ID";
        public static string serverSecret = "YOUR_SERVER_SECRET";

        public static string addDeviceUrl = "/api/v1/device";
        public static string deviceHeartBeatUrl = "/api/v1/device/heartbeat";
    }
}
