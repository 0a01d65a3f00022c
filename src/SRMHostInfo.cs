/*
 * Logs a host's storage multipath layout and puts colons into a string every two characters; the
 * connection lives in the _connection field and can be swapped with setConnection.
 */
using Vim25Api;

namespace VISDKWrapper
{

    using CVVSWrapperLibManaged;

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
            _connection = _bConnection;
        }

        //Insert colon in every 3rds position from LHS.
        public void fillColon(ref string name)
        {
            // Stepping by 3 allows for each inserted colon: "aabbcc" becomes "aa:bbcc", then
            // "aa:bb:cc", and the loop stops because 8 is not below the new length 8.
            for (int i = 2; i < name.Length; i = i + 3)
                name = name.Insert(i, ":");
        }

        public void printAdaptersMultiPath(string hostname, HostMultipathInfo mPath)
        {
            // A null multipath info or LUN list logs nothing.
            if (mPath == null || mPath.lun == null )
                return;

            for (int i = 0; i < mPath.lun.Length; i++)
            {
                HostMultipathInfoPath[] paths = mPath.lun[i].path;
                for (int j = 0; j < paths.Length; j++)
                    logger.DebugLvl("hostConfigInfo.storageDevice.multipathInfo.lun", 30,
                        "id={0} key={1} lun={2} path[hostname={3} adapter={4} key={5} lun={6} name={7} pathState={8}]",
                        hostname, mPath.lun[i].id, mPath.lun[i].key, mPath.lun[i].lun,
                        paths[j].adapter, paths[j].key, paths[j].lun, paths[j].name, paths[j].pathState);
            }
        }
    }
}
