using System.Reflection;
using Microsoft.Win32;
using QuavilorSystemManager;

namespace TalroZa.SellOut
{
    /// <summary>
    /// Builds the deviceVO that registration and heartbeats send. A PC has no SIM or cell data,
    /// so those fields stay null.
    /// </summary>
    public class SellOutData
    {
        private static SellOutData _instance;
        public static SellOutData Instance
        {
            get
            {
                if (_instance == null) { _instance = new SellOutData(); }
                return _instance;
            }
        }

        /// <summary>
        /// The machine GUID, "" where it is missing.
        /// </summary>
        public string GetDeviceUniqueNumber()
        {
            return RegistryHelper.GetStringValue(RegistryHive.LocalMachine, "MachineGuid", @"SOFTWARE\Microsoft\Cryptography") ?? "";
        }

        public DeviceVO GetSellOutData()
        {
            DeviceVO deviceVO = new DeviceVO();
            deviceVO.uniqueNumber = GetDeviceUniqueNumber();
            deviceVO.deviceModelName = FunctionManager.Instance.productName;
            deviceVO.clientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            return deviceVO;
        }
    }
}
