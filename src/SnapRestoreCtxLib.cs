/*
 * Groups an ESX server name, a datastore list and two volume mount options.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Net.Security;
namespace VISDKWrapper
{
	public struct SnapRestoreCtxLib
	{
		public string strEsxServerName;
		public List<SDatastoreInfoLib> datastores;
		public bool bResignatureVol;
		public bool bPrimaryDeviceMount;
	}
}
