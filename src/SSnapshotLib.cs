/*
 * Describes one snapshot; childSnapshots nests this same struct, so a list of them forms a
 * snapshot tree.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Net.Security;
namespace VISDKWrapper
{
	public struct SSnapshotLib
	{
		public Vim25Api.ManagedObjectReference moRef;
		public string strMoRef;
		public string strName;
		public string strDescription;
		public DateTime creationTime;
		public List<SSnapshotLib> childSnapshots;
	}
}
