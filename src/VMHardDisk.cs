/*
 * Describes one virtual hard disk: label, summary, kilobyte size, mode and provisioning flags.
 */
using System;

namespace VISDKWrapper
{
	public struct VMHardDisk
	{
		public string label;
		public string summary;
		public long capacityInKb;
		public string diskMode;
		public Boolean writeThrough;
		public Boolean thinProvisioned;
	}
}
