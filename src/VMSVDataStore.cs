namespace VISDKWrapper
{
	public struct VMSVDataStore
	{
		public string name;
		public string fileSystemType;
		public string connectivityStatus;
		public string multiPathingstatus;
		public long capacity;
		public long freeSpace;
		public long spaceUsed;
        /// <summary>
        /// These breakdown fields come from walking the file system, not from the capacity and free
        /// space figures.
        /// </summary>
        public long snapshotSpace;      // information taken from collecting file system
        public long virtualDiskSpace;   // information taken from collecting file system
        public long swapSpace;          // information taken from collecting file system
        public long otherVMSpace;       // information taken from collecting file system
        public long sharedSpace;        // shared between virtual disks
        /// <summary>
        /// An int count, unlike the long byte counts above.
        /// </summary>
        public int numVirtualDisks; // number of virtual disks
	}
}
