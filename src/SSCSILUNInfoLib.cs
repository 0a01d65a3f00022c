/*
 * Holds identifying strings for a SCSI LUN, such as canonical name, UUID, serial and vendor, plus
 * its target adapter.
 */
namespace VISDKWrapper
{
    #region struct SSCSILUNInfoLib
	public struct SSCSILUNInfoLib
    {
		public string strCanonicalName;
		public int partition;
		public string strKey;
		public string strStandardInquiry;
		public string strUUID;
		public string strLUNSerialNo;
		public string strVendor;
		public SHostStorageAdapterInfoLib TargetAdapter;

	}
    #endregion
}
