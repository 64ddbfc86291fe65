using Microsoft.Win32;

namespace QuavilorSystemManager
{
    /// <summary>
    /// Facts about this PC, read once.
    /// </summary>
    public class FunctionManager
    {
        private static FunctionManager _instance;
        public static FunctionManager Instance
        {
            get
            {
                if (_instance == null) { _instance = new FunctionManager(); }
                return _instance;
            }
        }

        /// <summary>
        /// The BIOS product name, "" where the registry does not hold it.
        /// </summary>
        public string productName;

        private FunctionManager()
        {
            productName = RegistryHelper.GetStringValue(RegistryHive.LocalMachine, "SystemProductName", @"HARDWARE\DESCRIPTION\System\BIOS") ?? "";
        }
    }
}
