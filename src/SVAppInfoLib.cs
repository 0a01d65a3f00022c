/*
 * Describes a vApp with its VMs and nested child vApps, forming a tree.
 */
using System.Collections.Generic;

namespace VISDKWrapper
{
    public struct SVAppInfoLib
    {
        public string strVAppName;
        public List<SVMInfoLib> vmInfoList;
        public List<SVAppInfoLib> childVAppList;
    }
}
