/*
 * Carries one VM's details by value, plus disk deletion counts, a partial success flag and an
 * error message.
 */
using System.ServiceModel;
using System.Net.Security;

namespace VISDKWrapper
{
	public struct StubVMCtxLib
	{
		public SVMInfoLib vmInfo;
        public string strVMName;
		public string strVMGuid;		
		public string strHostName;
		public string strDatacenterName;
		public int nDisksDeleted;
		public int nTotalDisks;
		public bool bPartialSuccess;
		public string strError;
	}
}
