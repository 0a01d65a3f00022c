/*
 * Private static helpers, each returning a new, empty List of string or of one record type such as
 * SDiskLib, SVMInfoLib or SDatastoreInfoLib. They take no arguments and keep no state, so each
 * call's list is independent of every other.
 */
using System.Web;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Channels;
using CVVSWrapperLibManaged;
using Vim25Api;

namespace VISDKWrapper
{
    public class TalneRenFactory
    {
        /// <summary>
        /// Despite the SStringInfoLib in its name, this returns a List&lt;string&gt;, and the
        /// element type is what a caller gets.
        /// </summary>
        private static List<string>
        CreateSStringInfoLibList()
        {
            return new List<string>();
        }

        private static List<SInventoryInfoLib>
        CreateSInventoryInfoLibList()
        {
            return new List<SInventoryInfoLib>();
        }

        private static List<SDiskLib>
        CreateSDiskLibList()
        {
            return new List<SDiskLib>();
        }

        private static List<SVMNetworkCardLib>
        CreateSVMNetworkCardLibList()
        {
            return new List<SVMNetworkCardLib>();
        }

        private static List<SVMInfoLib>
        CreateSVMInfoLibList()
        {
            return new List<SVMInfoLib>();
        }

        private static List<SDatastoreInfoLib>
        CreateSDatastoreInfoLibList()
        {
            return new List<SDatastoreInfoLib>();
        }

        private static List<SSCSILUNInfoLib>
        CreateSSCSILUNInfoLibList()
        {
            return new List<SSCSILUNInfoLib>();
        }

        /// <summary>
        /// Like the others, this allocates a fresh list on each call, so adding to one never
        /// affects a list from an earlier call.
        /// </summary>
        private static List<SnapRestoreCtxLib>
        CreateSnapRestoreCtxLibList()
        {
            return new List<SnapRestoreCtxLib>();
        }

        private static List<SVMOptionValueLib>
        CreateSVMOptionValueLibList()
        {
            return new List<SVMOptionValueLib>();
        }

        private static List<SVMFileLib>
        CreateSVMFileLibList()
        {
            return new List<SVMFileLib>();
        }

        private static List<SGuestFileLib>
        CreateSGuestFileLibList()
        {
            return new List<SGuestFileLib>();
        }

        private static List<SDiskControllerLib>
        CreateSDiskControllerLibList()
        {
            return new List<SDiskControllerLib>();
        }
    }
}
