/*
 * Describes one VM file by name, size, type, modification time and extent flag.
 */
using System;

namespace VISDKWrapper
{	
    public struct SVMFileLib
    {
        public string strName;
        public long lSize;
        public EVMFileTypeLib eFileType;
		public DateTime modifiedTime;
		public bool diskExtent;
    }
}
