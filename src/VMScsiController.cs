/*
 * Describes one SCSI controller by label, summary and integer key.
 */
namespace VISDKWrapper
{
	public struct VMScsiController
	{
		public string label;
		public string summary;
		public int key;
	}
}
