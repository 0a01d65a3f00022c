using System.ServiceModel;
using System.Net.Security;

namespace VISDKWrapper
{
    /// <summary>
    /// These values are separate bits, so they can be ORed together; 1|4 = 5 means powered on with
    /// tools running.
    /// </summary>
    public struct S_VM_PROPERTIES
    {
        //Properties to get VM Power State and flags

        public const int INVENTORY_INFO_FLAG_POWERED_ON = 1;
        public const int INVENTORY_INFO_FLAG_TEMPLATE = 2;
        public const int INVENTORY_INFO_FLAG_TOOLS_RUNNING = 4;
        public const int INVENTORY_INFO_FLAG_MAINTAINANCE_MODE = 8;
    }
}
