/*
 * Pairs a string key with a string value; SVMInfoLib keeps lists of these.
 */
namespace VISDKWrapper
{
	public struct SVMOptionValueLib
	{
		public string key;
		public string value;
	}
}
