/*
 * Keeps a connection and a logger for one host wrapper, lets the connection be swapped later,
 * formats strings by putting colons between character pairs, and logs every path of every
 * multipath LUN.
 */
using Vim25Api;
using CVVSWrapperLibManaged;

namespace VISDKWrapper
{
    class SRMHostInfo : TalneRen
    {
        public EvDebugWrapper logger;

        public SRMHostInfo(SvcConnection _pconnection, EvDebugWrapper _logger)
        {
            _connection = _pconnection;
            logger = _logger;
        }

        public void setConnection(SvcConnection _bConnection)
        {
            // Later calls use the connection given here in place of the one from the constructor.
            _connection = _bConnection;
        }
        public void fillColon(ref string name)
        {
            // The step of 3 allows for the colon just inserted: "aabbcc" gets colons at 2 and 5,
            // giving "aa:bb:cc", and the loop stops at 8, so no colon is added at the end.
            for (int i = 2; i < name.Length; i += 3)
                name = name.Insert(i, ":");
        }

        public void printAdaptersMultiPath(string hostname, HostMultipathInfo mPath)
        {
            // Nothing is logged when the multipath info or its LUN array is null.
            if( mPath != null && mPath.lun != null )
            {
                for (int ipath = 0; ipath<mPath.lun.Length;ipath++ )
                {
                    HostMultipathInfoPath[] paths = mPath.lun[ipath].path;
                    // Each path line repeats its LUN's id, key and number and the host name, so a
                    // single entry logged at level 30 can be read on its own.
                    for (int i = 0; i < paths.Length; i++)
                        logger.DebugLvl("hostConfigInfo.storageDevice.multipathInfo.lun", 30, "id={0} key={1} lun={2} path[hostname={3} adapter={4} key={5} lun={6} name={7} pathState={8}]",
                                                                                          mPath.lun[ipath].id, mPath.lun[ipath].key, mPath.lun[ipath].lun, hostname,
                                                                                          paths[i].adapter, paths[i].key, paths[i].lun,
                                                                                          paths[i].name, paths[i].pathState);
                }
            }
        }
    }
}
