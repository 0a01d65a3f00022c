/*
 * Wraps a Vim25 API connection. It holds one SvcConnection and, once a login or session load
 * succeeds, a set of helper objects built on it for utilities, VM operations, inventory,
 * datastores, guests, permissions and tags. SetVMFocus creates the logger that the connection,
 * refresh and task methods write to, so it is called first. Connect or LoadSession then builds the
 * helpers through InitializeConnection. The Refresh methods fill cached lists of datacenters,
 * hosts, clusters, resource pools and vApps, and the matching Get methods return those lists as
 * they stand. Most failures come back as 0 or -1, with the message in lastErrorString or the log.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Vim25Api;
using CVVSWrapperLibManaged;



namespace VISDKWrapper
{
	[Guid("9ce33c3f-6259-4f7d-8372-10d2fc2d8b00")]

	public partial class TalneRen
	{
		
		/// <summary>
		/// Results of the Datastore mount and unmount work: CV_FAIL is 0, CV_OK is 1.
		/// </summary>
		public enum CVStatus
		{
			CV_FAIL = 0,
			CV_OK = 1
		};

		/// <summary>
		/// Replaced by every Connect or LoadSession call, and passed to each helper that
		/// InitializeConnection builds.
		/// </summary>
		public SvcConnection _connection;
		/// <summary>
		/// InitializeConnection creates the helpers from here to vmPermissions; they stay null
		/// until a connection has succeeded.
		/// </summary>
		private	Datastore	datastore = null;
		private	Guest		guest = null;
		private	VMOperations	vmOperation = null;
		private	VMInventory	vmInventory = null;
		private	VMPermissions	vmPermissions = null;
		/// <summary>
		/// Only Connect creates this client, LoadSession does not, so Disconnect and
		/// ReleaseConnection check it for null first.
		/// </summary>
		private	VMHttpClient	vmHttpClient = null;

		/// <summary>
		/// Every other helper receives this instance, so it has to exist before any of them is
		/// built.
		/// </summary>
		private	VMUtils		vmUtils = null;

		private	CPerfInfo m_perfInfo = null;

		/// <summary>
		/// Set to null when VMTags.getInstance throws; VMInventory is still built and is given the
		/// null value.
		/// </summary>
		private	VMTags m_vmTags = null;

		/// <summary>
		/// These caches are rebuilt from scratch by the Refresh methods and returned as they stand
		/// by the Get methods; they stay null until the first refresh.
		/// </summary>
		List<SDataCenterInfoLib>	_dataCenterArr;
		List<SHostInfoLib>	_hostArr;
		List<SResourcePoolInfoLib>	_resouceArr;
		List<SClusterInfoLib>	_clusterArr;
		List<SVAppInfoLib>		_vAppArr;

		/// <summary>
		/// Filled on connection failures, helper construction failures and tasks that end in error,
		/// and read back through GetLastErrorString.
		/// </summary>
		String			lastErrorString;
		String			strFocus;
		private	List<string>	m_duplicateVMGuidList= new List<string>();

		private EvDebugWrapper	logger;
		private	PbmWrapper m_pbmWrapper  = null;

		/// <summary>
		/// Returns 1 once the logger is built and 0 if construction throws; in that case the
		/// message goes to the console, because no logger exists yet.
		/// </summary>
		public int SetVMFocus(
			String strInstanceName,
			String strApplicationName,
			ulong jobId)
		{
			int rc = 0;
			try{
				strFocus = strInstanceName;

				// Each call builds a new logger and replaces the previous one.
				logger =    new CVVSWrapperLibManaged.EvDebugWrapperNative( strInstanceName, strApplicationName, jobId);
                  rc = 1;
			}
			catch( Exception ex ) {
				String msg = "SetVMFocus Failed"+ex.GetType() + ex.ToString();
				System.Console.WriteLine("{0}", msg);
			}

            		return rc;

		}

		/// <summary>
		/// InitForTester runs with the console flag before SetVMFocus builds the logger.
		/// </summary>
		public int SetVMFocus_tester(String strInstanceName, String strApplicationName, ulong jobId, Boolean logToConsole)
		{
			CVVSWrapperLibManaged.EvDebugWrapperNative.InitForTester(logToConsole);
			return SetVMFocus(strInstanceName, strApplicationName, jobId);
		}

        	/// <summary>
        	/// Returns 1 only when a logger exists and the call does not throw, so it returns 0 if
        	/// SetVMFocus has not run.
        	/// </summary>
        	public int SetLogParameters(int maxLogFiles, int maxLogFilesDefault, int logFileSize, int logFileSizeDefault)
		{
			int rc = 0;
			try{
				if(logger != null)
				{
					logger.SetLogParameters(maxLogFiles, maxLogFilesDefault, logFileSize, logFileSizeDefault);
					rc = 1;
				}
			}
			catch( Exception ex ) {
				String msg = "SetLogParameters Failed"+ex.GetType() + ex.ToString();
				System.Console.WriteLine("{0}", msg);
			}
			return rc;	
		}
		
		/// <summary>
		/// Does nothing when no logger exists. The second and fourth arguments are passed as the
		/// fixed values 5 and 10.
		/// </summary>
		public void ConfigLogging( string logFilePath, string strAppName, string commServer,string version, int logLevel, int maxLogFiles, int logFileSize, bool isShared)
		{
			if(logger != null)
			{
				logger.SetLogFile(logFilePath, logLevel);
				logger.SetLogParameters(maxLogFiles, 5, logFileSize, 10);
			}
		}

		public TalneRen() { }

		/// <summary>
		/// The finalizer closes the HTTP client and the connection through Disconnect.
		/// </summary>
		~TalneRen()
		{
			Disconnect();
		}

		public TalneRen get()
		{
			return this;
		}

		public String GetLastErrorString()
		{
			return lastErrorString;
		}

		public void Test()
		{
			System.Console.WriteLine("Testing...");
			logger.debug("Testing Log");
		}
		
		// Connect to server and load session based on session cookie
		public Int32 LoadSession(String strUrl, String SessionId)
		{
			String logheader = "TalneRen::LoadSession";
			logger.DebugLvl(logheader, 2, "Start>>");

			try
			{ 
				_connection = new SvcConnection("ServiceInstance", logger);
			
	    			// A failed load copies the connection's error text into lastErrorString before
	    			// returning 0.
	    			if (false == _connection.LoadSession(strUrl, SessionId))
				{
					lastErrorString = _connection.LastErrorString;
	    				return 0;
				}
			
				// InitializeConnection records its own error text, so nothing is copied here.
				if(false == InitializeConnection())
					return 0;
				
				logger.Debug(logheader, "Connection successful with [{0}] [{1}]",
				strUrl.ToString(),_connection.ServiceContent.about.fullName);
				return 1;
			}
			catch (Exception ex)
			{
				lastErrorString = ex.Message;
				
				logger.Debug(logheader, "Connection failed with [{0}]", ex.ToString());
	    			return 0;
			}	
		}
		
		// Connect to server based on URL, User and Password
		public Int32 Connect(String strUrl, String strUser, String strPwd)
		{
			String logheader = "TalneRen::Connect";
			logger.DebugLvl(logheader, 2, "Start>>");

			try
			{ 
				_connection = new SvcConnection("ServiceInstance", logger);

	    			if (false == _connection.Connect(strUrl, strUser, strPwd))
				{
					lastErrorString = _connection.LastErrorString;
	    				return 0;
				}

				if(false == InitializeConnection())
					return 0;

				// Built after InitializeConnection because it needs the vmUtils instance that
				// method creates.
				vmHttpClient = new VMHttpClient(logger, vmUtils);
				vmHttpClient.Connect(strUrl, strUser, strPwd);

				logger.Debug(logheader, "Connection successful with [{0}] [{1}]",
				strUrl.ToString(),_connection.ServiceContent.about.fullName);
				return 1;
			}
			catch (Exception ex)
			{
				lastErrorString = ex.Message;
				
				logger.Debug(logheader, "Connection failed with [{0}]", ex.ToString());
	    		return 0;
			}	
		}
		
		/// <summary>
		/// The order of construction matters: vmUtils comes first because every helper takes it,
		/// tags come before inventory, vmOperation before datastore, and vmInventory before
		/// vmPermissions. A tag failure is tolerated, but any other exception returns false.
		/// </summary>
		private bool InitializeConnection()
		{
			try
			{
				vmUtils = new VMUtils(_connection, logger);
				vmOperation = new VMOperations(_connection, logger, vmUtils);

				try
				{
					m_vmTags = VMTags.getInstance(_connection, logger, vmUtils);
				}
				catch
				{
					m_vmTags = null;
				} 


				vmInventory = new VMInventory(_connection, logger, vmUtils, m_vmTags);

				datastore = new	Datastore(_connection, logger, vmUtils, vmOperation);
				guest = new Guest(_connection,logger,vmUtils);
				vmPermissions = new VMPermissions(_connection,logger, vmUtils, vmInventory);
				return true;
			}
			catch (Exception ex)
			{
				lastErrorString = ex.Message;
				logger.error("Exception Creating Objects - {0}", ex.ToString());
				return false;
			}
		}

		

		// Disconnect
		public Int32 Disconnect()
		{
			try
			{
				if(vmHttpClient != null)
					vmHttpClient.Disconnect();

				if (null != _connection)
					_connection.Disconnect();
			}
			catch (Exception ex)
			{
				String msg = "Disconnect failed "+ ex.GetType() + ex.ToString();
				logger.Debug("Disconnect", "Failed!! [{0}]",msg);
	    		return 0;
			}
			return 1;
		}

		// Check connection
		public Int32 CheckConnection()
		{
			Int32 nRet = 0;

			if(_connection.isConnected() || _connection.wasConnected())
			{
				if(_connection.CheckConnection())
					nRet = 1;	
				else if(_connection.Reconnect())
					nRet = 1;
				else
					nRet = 0;
			}
			return nRet;
		}
		public void ReleaseConnection()
		{
			if(vmHttpClient != null)
				vmHttpClient.Disconnect();
			_connection.ReleaseConnection();
		}
		

		// Check if this is a vcenter connection
		public bool IsVCenterConnection()
		{
			return _connection.IsVCenterConnection();
		}

		// Get user, pwd and server urk
		public void GetCredentials(out String server, out String userName, out String password)
		{
			_connection.GetCredentials(out server, out userName, out password);
		}
		public String GetCertificateThumbprint()
		{
			return _connection.GetCertificateThumbprint();
		}
		/// <summary>
		/// Reads the currentSession property of the session manager and returns an empty string
		/// when there is no current session.
		/// </summary>
		public String GetSessionKey()
		{
			UserSession userSession = (UserSession)_GetPropFromMoref(_connection.ServiceContent.sessionManager, "currentSession");
			if(userSession == null)
				return "";
			return userSession.key;
		}
		public String GetSessionCookie()
		{
			return _connection.GetSessionCookie();
		}

		public Int32 GetConnectionVersion()
		{
			return _connection.GetConnectionVersion();
		}
		public Int32 GetConnectionApiVersion()
		{
			return _connection.GetConnectionApiVersion();
		}

		/// <summary>
		/// Has no effect before a connection exists, because vmUtils is still null.
		/// </summary>
		public void SetUseInstanceUuid(bool value)
		{
			if(vmUtils != null)
				vmUtils.SetUseInstanceUuid(value);
		}

		// wait for a task    
		public bool WaitForTask(String strTaskMoref, int timeout, out bool taskComplete,  out bool taskFailed)
		{
			taskComplete = false;
			taskFailed = false;

			try
			{
				ManagedObjectReference moRef = new ManagedObjectReference();

				moRef.type = "Task";
				moRef.Value = strTaskMoref;

				// A null result, for example when the task cannot be read, is reported as false.
				TaskInfo taskInfo = vmUtils.WaitForTaskInfo(moRef, timeout);

				if(taskInfo == null)
					return false;

				if(taskInfo.state == TaskInfoState.queued ||
					taskInfo.state == TaskInfoState.running)
					return true;	// not complete yet

				taskComplete = true;

				
				if(taskInfo.state == TaskInfoState.error)
				{
					taskFailed = true;
					lastErrorString = taskInfo.error.localizedMessage;
				}
				return true;
			}
			catch (Exception ex)
			{
				logger.error("Exception waiting for task {0} - {1}", strTaskMoref, ex.ToString());
				return false;
			}
		}

		// check progress of a task that creates a VM
		public bool CheckNewVMTaskProgress(String strTaskMoref, out bool taskComplete,  out bool taskFailed, out int progress, out String vmGuid)
		{
			taskComplete = false;
			taskFailed = false;
			progress = 0;
			vmGuid = "";


			ManagedObjectReference resultMoref = null;
			if(!CheckTaskProgress(strTaskMoref, out taskComplete, out taskFailed, out progress, out resultMoref))
				return false;

			if(taskComplete && resultMoref != null)
			{
				// get vm instance UUID
				VirtualMachineConfigInfo vmInfo = new VirtualMachineConfigInfo();

				vmUtils.GetVMConfig(resultMoref, ref vmInfo);
				vmGuid = vmUtils.GetInstanceOrBiosUuid(vmInfo.instanceUuid, vmInfo.uuid);
			}
			return true;
		}

		/// <summary>
		/// Same as the five-argument overload but discards the result reference.
		/// </summary>
		public bool CheckTaskProgress(String strTaskMoref, out bool taskComplete,  out bool taskFailed, out int progress)
		{
			taskComplete = false;
			taskFailed = false;
			progress = 0;

			ManagedObjectReference resultMoref;

			return CheckTaskProgress(strTaskMoref, out taskComplete, out taskFailed, out progress, out resultMoref);

		}

		// check progress of a task
		public bool CheckTaskProgress(String strTaskMoref, out bool taskComplete,  out bool taskFailed, out int progress, out ManagedObjectReference resultMoref)
		{
			taskComplete = false;
			taskFailed = false;
			progress = 0;
			resultMoref = null;			
			try
			{
				ManagedObjectReference moRef = new ManagedObjectReference();

				moRef.type = "Task";
				moRef.Value = strTaskMoref;

				TaskInfo taskInfo = vmUtils.GetTaskInfo(moRef);

				if(taskInfo == null)
					return false;

				if(taskInfo.state == TaskInfoState.queued ||
					taskInfo.state == TaskInfoState.running)
				{
					progress = taskInfo.progress;
					return true;	// not complete yet
				}
				taskComplete = true;

				
				if(taskInfo.state == TaskInfoState.error)
				{
					taskFailed = true;
					lastErrorString = taskInfo.error.localizedMessage;
				}

				if(taskInfo.state == TaskInfoState.success)
				{
					// Only a successful task yields a result reference. For VM-creating tasks this
					// is the new VM; a result of another type gives none.
					resultMoref = taskInfo.result as ManagedObjectReference;
				}
				return true;
			}
			catch (Exception ex)
			{
				logger.error("Exception waiting for task {0} - {1}", strTaskMoref, ex.ToString());
				return false;
			}
		}

		// cancel a task    
		public bool CancelTask(String strTaskMoref)
		{

			try
			{
				ManagedObjectReference moRef = new ManagedObjectReference();

				moRef.type = "Task";
				moRef.Value = strTaskMoref;

				TaskInfo taskInfo = vmUtils.GetTaskInfo(moRef);

				if(taskInfo == null)
					return false;

				// only a queued or running task can be cancelled
				if(taskInfo.state == TaskInfoState.queued ||
					taskInfo.state == TaskInfoState.running )
				{
					if(!taskInfo.cancelable)
					{
						logger.error("Task {0} is not cancelable", strTaskMoref);
						return false;
					}
					_connection.Service.CancelTask(moRef);
					// Waits after the cancel request so the task has settled before true is
					// returned.
					vmUtils.WaitForTask(moRef);
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				logger.error("Exception waiting for task {0} - {1}", strTaskMoref, ex.ToString());
				return false;
			}
		}
		


		// Get DataCenter info list for inventory display 
		public List<SDataCenterInfoLib> GetDCInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{				
			return _dataCenterArr;
		}

		// Get Host info list for inventory display 
		public List<SHostInfoLib> GetHostInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{	
			return _hostArr;
		}

		// Get Datastore info list for inventory display 
		public List<SDatastoreInfoLib> GetDSInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			// The Datastore helper keeps this list itself; RefreshDSInfoList fills it.
			return datastore.GetDSInfoList();
		}

		// Get RP info list for inventory display 
		public List<SResourcePoolInfoLib> GetRpInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{	
			
			return _resouceArr;
		}


		// Get Cluster info list for inventory display 
		public List<SClusterInfoLib> GetClusterInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{	
			return _clusterArr;
		}

		// Get vApp info list for inventory display 
		public List<SVAppInfoLib> GetVAppInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{	
			return _vAppArr;
		}


		// Get list of VM names for a host or cluster
		public List <SInventoryInfoLib> GetVMInventoryInfoListForHostOrCluster(String strHostNameOrClusterMoref,
			UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			return vmInventory.GetVMInventoryInfoListForHostOrCluster(strHostNameOrClusterMoref);
		}

		public List <SInventoryInfoLib> GetInventoryInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{	
			// Returns the top-level children of the inventory tree built by the last
			// RefreshInventoryInfoList.
			return vmInventory.GetInventoryRoot().children;		
		}

		public Int32 RefreshInventoryInfoList (UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			if(vmInventory.RefreshInventory())
				return 1;
			else
				return 0;
		}
		


		// Refresh Datastore Info into a list maintained by the class	
		public Int32 RefreshDSInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			Int32 nRet = 0;
			// Gives the helper a reference back to this wrapper before it refreshes.
			datastore.vmWrapper = this;
			nRet = datastore.RefreshDSInfoList(nBasicPropFlags, nExPropFlags);
			return nRet;
		}
		
		// Refresh Datacenter Info into a list maintained by the class	
		public Int32 RefreshDCInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			String logheader = "RefreshDCInfoList";
			Int32 nRet = 0;
			_dataCenterArr = new List<SDataCenterInfoLib>();

			try
			{
				// Get a list of DCs from server
				ObjectContent[] oContents = null;
			
				
				if (0 == vmUtils.GetAllDatacenters(ref oContents))
				{
					logger.Debug(logheader, "GetAllDataCenters Failed");
					return -1;
				}
							
				// Scan through each DC object in list
				foreach(ObjectContent oc in oContents)
				{
					ManagedObjectReference dataCenterObj = oc.obj;
			
					// Check if object is a data center
					if(dataCenterObj.type.Equals("Datacenter"))
					{
						// Get datacenter name					
						String dataCenterName = (String)_GetPropFromMoref(dataCenterObj, "name");
						try
						{
							// Find in list or add to list
							SDataCenterInfoLib dataCenter = _dataCenterArr.Find(DCname=> DCname.strName == dataCenterName);

							// The entry's vmInfoList refers to the same list object as the stored
							// entry, so the hosts filled below still land in the cached
							// datacenter.
							if(dataCenter.strName == null)
							{
								dataCenter = new SDataCenterInfoLib();
								dataCenter.moRef = dataCenterObj;
								dataCenter.strMoRef = dataCenterObj.Value.ToString();
								dataCenter.strName = dataCenterName;
								dataCenter.vmInfoList = new List<SVMInfoLib>();
								_dataCenterArr.Add(dataCenter);
							}

							// With zero flags only the datacenter names and morefs are collected.
							if(nBasicPropFlags != 0)
							{
								ObjectContent[] crArray = null;
								if(vmUtils.GetAllComputeResources(dataCenterObj, ref crArray)== 0)
								{
									// This early return skips FixDuplicateVMGuids and leaves the
									// datacenters collected so far in the cache.
									return -1;
								}
								foreach(ObjectContent oc1 in crArray)
								{
									ManagedObjectReference hostFolder = oc1.obj;
									// Standalone and clustered compute resources are both walked,
									// and every one of their hosts adds its VMs.
									if(hostFolder.type.Equals("ComputeResource") || hostFolder.type.Equals("ClusterComputeResource"))
									{
										// Host,.. continue
										ManagedObjectReference[] hostArray = 
											(ManagedObjectReference[])_GetPropFromMoref(hostFolder, "host");
										for(int i=0; i< hostArray.Length; i++)
										{
											FillVMInfoList(ref dataCenter.vmInfoList, hostArray[i], 
												nBasicPropFlags, nExPropFlags);
										}
									}
								}
							}
						}
						catch(Exception ex)
						{
							// A failure inside one datacenter is logged, and the loop moves on to
							// the next datacenter.
							String msg1 =  ex.GetType()+ex.ToString();
							logger.Debug(logheader, "Failed!! [{0}]",msg1);
						}
					} 
				}
	    	}
			catch (Exception ex)
			{
				String msg =  ex.GetType()+ex.ToString();
				logger.Debug(logheader, "Failed!! [{0}]",msg);
	    		nRet = -1;
			}
		
			FixDuplicateVMGuids(ref _dataCenterArr);
			nRet = _dataCenterArr.Count;

			return nRet;
		}

		// Refresh VM Info into a list maintained by the class	
		public Int32 RefreshVMInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			String logheader = "RefreshVMInfoList";
			Int32 nRet = 0;
			String strErr = null;
			
			_hostArr = new List<SHostInfoLib>();
			
			try
			{    		
				ObjectContent[] oContents = new ObjectContent[1];
				if (0 == vmUtils.GetAllManagedObjectForVC(ref oContents))
				{
					logger.Debug("GetAllManagedObjects", "Failed");
					return -1;
				}
				

				ObjectContent oc = null;
				ManagedObjectReference obj = null;
				// A one-element array used as a slot that can be changed in place; its lists are
				// created before the loop so Add works from the first VM.
				SHostInfoLib[]	hostArr = new SHostInfoLib[1];
				hostArr[0].vmInfoList= new List<SVMInfoLib>();
				hostArr[0].datastoreList= new List<SDatastoreInfoLib>();
				hostArr[0].nwList= new List<SNetworkInfoLib>();

				for(int j=0;j<oContents.Length;j++)
				{	
					oc = oContents[j];
					obj = oc.obj;
					if(obj.type.Equals("Folder") || obj.type.Equals("Datacenter"))
					{
						continue;
					}
					else if(obj.type.Equals("VirtualMachine"))
					{
						SVMInfoLib vmInfo = _GetVMInfoFromVMMoref(obj, nBasicPropFlags, nExPropFlags);
						if(vmInfo.strName.Length > 0)
							hostArr[0].vmInfoList.Add(vmInfo);
					}
					else if(obj.type.Equals("ComputeResource"))
					{
						// Every ComputeResource overwrites these fields, so the last one in the
						// listing supplies the datastores, networks and host name.
						hostArr[0].datastoreList = GetDataStoreList(ref strErr, obj);
						hostArr[0].nwList = GetNWInfoList(ref strErr, obj);
						hostArr[0].strHostName = (String)_GetPropFromMoref(obj, "name");
					}
				}
				
				_hostArr.Add(hostArr[0]);
				nRet = _hostArr[0].vmInfoList.Count;
			}
			catch (Exception ex)
			{
				logger.Error(logheader, "Exception - {0}", ex.ToString());
				nRet= -1;
			}

			// Runs on the exception path as well, over whatever was gathered.
			FixDuplicateVMGuids(ref _hostArr);
			
    		return nRet;
		}
    	
		/// <summary>
		/// Takes the "summary" property of each network and skips networks with empty names. A
		/// failed listing gives an empty list, and an exception keeps the entries gathered so far
		/// and puts its text in strErr.
		/// </summary>
		public	List<SNetworkInfoLib> GetNWInfoList(ref String strErr, ManagedObjectReference mor)
		{
			List<SNetworkInfoLib> nwInfoList = new List<SNetworkInfoLib>();
			try
			{		
				// Get NW summary list info
				ObjectContent[] oContentArr;
				if (0 == vmUtils.GetNetworkSummaryListFromMoref(mor, out oContentArr))
				{
					return nwInfoList;
				}

				foreach(ObjectContent oc in oContentArr)
				{
					NetworkSummary summary = null;
					foreach(DynamicProperty dp in oc.propSet)
					{
						if(dp.name == "summary")
						{
							summary= (NetworkSummary)dp.val;
						}
					}
					
					if(summary != null)
					{
						SNetworkInfoLib nwInfo = _GetNWInfoFromNWSummary(summary);
						if(nwInfo.strNetworkName != null &&
							nwInfo.strNetworkName.Length > 0)
							nwInfoList.Add(nwInfo);
					}
				}
	    	}
			catch (Exception ex)
			{
				strErr = "GetNWInfoList Failed"+ex.GetType() + ex.ToString();
			}    		
			return nwInfoList;
		}
    	

		/// <summary>
		/// Reads the "datastore" array of the moref and drops empty names and any name containing
		/// "_GX_BACKUP", so "ds1_GX_BACKUP" is left out. An exception keeps the entries gathered so
		/// far.
		/// </summary>
		public	List<SDatastoreInfoLib> GetDataStoreList(ref String strErr, ManagedObjectReference mor)
		{
			List<SDatastoreInfoLib> dsInfoList = new List<SDatastoreInfoLib>();
			try
			{
				ManagedObjectReference[] dsArr = 
					(ManagedObjectReference[])_GetPropFromMoref(mor, "datastore");

				for(int i=0; i< dsArr.Length; i++)
				{				
					SDatastoreInfoLib datastore = this.datastore._GetDSInfoFromDSMoref(dsArr[i], null);
					if(datastore.strDataStoreName.Length > 0 &&
						!datastore.strDataStoreName.Contains("_GX_BACKUP"))
						dsInfoList.Add(datastore);
				}
	    	}
			catch (Exception ex)
			{
				strErr = "GetDataStoreList Failed"+ex.GetType() + ex.ToString();
			}    		
			return dsInfoList;
		}
		
		
    	
		// Refresh Cluster, Host & VM Info into a list maintained by the class	
		public Int32 RefreshClusterInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			Int32 nRet = 0;
			String logheader = "RefreshClusterInfoList";
			logger.DebugLvl(logheader, 2, "Start >>");
			_clusterArr = new List<SClusterInfoLib>();
			
			try
			{    	
				ObjectContent[] oContents = new ObjectContent[1];
				if (0 == vmUtils.GetAllComputeResources(ref oContents))
				{
					return -1;
				}
				

				for(int j=0;j<oContents.Length;j++)
				{	
					ObjectContent oc = oContents[j];
					ManagedObjectReference obj = oc.obj;

					if(obj.type.Equals("ComputeResource") || obj.type.Equals("ClusterComputeResource"))
					{
						// Cluster..
						SClusterInfoLib cluster = new SClusterInfoLib();
						cluster.strClusterName = (String)_GetPropFromMoref(obj, "name");
						cluster.strClusterMoref = obj.Value.ToString();
						cluster.vmInfoList= new List<SVMInfoLib>();
						cluster.hostInfoList= new List<SHostInfoLib>();
						_clusterArr.Add(cluster);

						// Host,..VM data not required..
						if(nBasicPropFlags != 0)
						{
							ManagedObjectReference[] hostArr = 
								(ManagedObjectReference[])_GetPropFromMoref(obj, "host");
							for(int i=0; i< hostArr.Length; i++)
							{
								FillVMInfoList(ref cluster.vmInfoList, hostArr[i], nBasicPropFlags, nExPropFlags);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Debug(logheader, "{0}", ex.ToString());
	    		// The result is 0 on success. An exception or an unreadable compute resource
	    		// list gives -1.
	    		return -1;
			}
			
			FixDuplicateVMGuids(ref _clusterArr);

    		return nRet;
		}
    	
		// Refresh resource pool info
		public Int32 RefreshResourcePoolList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			Int32 nRet = 0;
			String logheader = "RefreshResourcePoolList";
			logger.DebugLvl(logheader, 2, "Start >>");
			_resouceArr = new List<SResourcePoolInfoLib>();
				
			try
			{    	
				ObjectContent[] oContents = new ObjectContent[1];
				if (0 == vmUtils.GetAllComputeResources(ref oContents))
				{
					return -1;
				}
				

				for(int j=0;j<oContents.Length;j++)
				{	
					ObjectContent oc = oContents[j];
					ManagedObjectReference obj = oc.obj;

					if(obj.type.Equals("ComputeResource") || obj.type.Equals("ClusterComputeResource"))
					{
						ManagedObjectReference resPool = 
							(ManagedObjectReference)_GetPropFromMoref(obj, "resourcePool");

						ManagedObjectReference[] resPoolArr = 
							(ManagedObjectReference[])_GetPropFromMoref(resPool, "resourcePool");


						SResourcePoolInfoLib rp = new SResourcePoolInfoLib();
						String name = (String)_GetPropFromMoref(obj, "name");
						rp.strResourcePoolName = name;
						rp.childPoolList = new List<SResourcePoolInfoLib>();
						
						if(nBasicPropFlags != 0)
						{
							rp.vmInfoList = new List<SVMInfoLib>();
							FillVMInfoList(ref rp.vmInfoList, resPool, nBasicPropFlags, nExPropFlags);
						}
						GetResourcePoolRecursively(ref rp.childPoolList, 
							resPoolArr, nBasicPropFlags, nExPropFlags);
						_resouceArr.Add(rp);
						nRet = 1;
					}
				}
			}
			catch (Exception ex)
			{
				String msg = "RefreshResourcePoolList Failed! "+ex.GetType() + ex.ToString();
				logger.Debug(logheader, "{0}", msg);
	    		// Returns 1 if an earlier compute resource succeeded, and the duplicate fix below
	    		// is skipped.
	    		return nRet;
			}
			
			FixDuplicateVMGuids_ResourcePool(_resouceArr, _resouceArr);
			logger.DebugLvl(logheader, 2, "End<<");

			return nRet;
		}
    	

		/// <summary>
		/// Walks the pool tree depth first. The rp value is reused, but each pass assigns every
		/// field again, with new lists, before Add copies it, so each entry gets its own lists.
		/// With zero flags vmInfoList stays null.
		/// </summary>
		public	void GetResourcePoolRecursively(	ref List<SResourcePoolInfoLib> rpList, 
													ManagedObjectReference[] MorefArr,
													UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			String logheader = "GetResourcePoolRecursively";

			SResourcePoolInfoLib rp = new SResourcePoolInfoLib();
				
			for(int i=0;i<MorefArr.Length;i++)
			{
				rp.strResourcePoolName = (String)_GetPropFromMoref(MorefArr[i], "name");
				// The inventory type comes from the moref, so child entries can be vApps as well
				// as pools.
				rp.type = vmUtils.GetInventoryTypeFromMorefType(MorefArr[i]);
				rp.childPoolList = new List<SResourcePoolInfoLib>();
				rp.vmInfoList = null;
				

				logger.Debug(logheader, "Resource Pool Name:{0}", rp.strResourcePoolName.ToString());

				ManagedObjectReference[] resPoolArr = 
					(ManagedObjectReference[])_GetPropFromMoref(MorefArr[i], "resourcePool");

				if(resPoolArr.Length != 0)
				{
					GetResourcePoolRecursively(	ref rp.childPoolList, 
												resPoolArr,
												nBasicPropFlags, nExPropFlags);
				}

				if(nBasicPropFlags != 0)
				{
					rp.vmInfoList= new List<SVMInfoLib>();
					FillVMInfoList(ref rp.vmInfoList, MorefArr[i], nBasicPropFlags, nExPropFlags);
					// Only these nested levels are sorted by name; the top-level list from
					// RefreshResourcePoolList is not.
					SortVMInfoList(ref rp.vmInfoList);
				}
				rpList.Add(rp);
			}
		}
    	
		// Refresh VM App info
		public Int32 RefreshVAppInfoList(UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			Int32 nRet = 0;
			String logheader = "RefreshVAppInfoList";
			logger.DebugLvl(logheader, 2, "Start >>");
			_vAppArr = new List<SVAppInfoLib>();
				
			try
			{    	
				ObjectContent[] oContents = new ObjectContent[1];
				if (0 == vmUtils.GetAllComputeResources(ref oContents))
				{
					return -1;
				}
				

				for(int j=0;j<oContents.Length;j++)
				{	
					ObjectContent oc = oContents[j];
					ManagedObjectReference obj = oc.obj;

					if(obj.type.Equals("ComputeResource") || obj.type.Equals("ClusterComputeResource"))
					{
						ManagedObjectReference resPool = 
							(ManagedObjectReference)_GetPropFromMoref(obj, "resourcePool");

						ManagedObjectReference[] resPoolArr = 
							(ManagedObjectReference[])_GetPropFromMoref(resPool, "resourcePool");

						SVAppInfoLib rp = new SVAppInfoLib();

						String name = (String)_GetPropFromMoref(obj, "name");
						rp.strVAppName = name;
						rp.vmInfoList = new List<SVMInfoLib>();
						rp.childVAppList = new List<SVAppInfoLib>();
						// Added before the walk; the walk only adds to its lists, which the stored
						// copy shares, so the cached entry sees every change.
						_vAppArr.Add(rp);

						// A failed walk returns at once, skipping the remaining compute resources
						// and the duplicate fix.
						if(GetVAppsRecursively(ref rp, resPoolArr, nBasicPropFlags, nExPropFlags)==0)
							return 0;
					}
				}
			}
			catch (Exception ex)
			{
				logger.Debug(logheader, "{0}", ex.ToString());
	    		return 0;
			}
			FixDuplicateVMGuids(ref _vAppArr);
    		return nRet;
		}

		// VM App sucks as far as the object structure is concerned
		private int GetVAppsRecursively(ref SVAppInfoLib rootVApp, ManagedObjectReference[] objectList, 
			UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			String logheader = "GetVAppsRecursively";
			try
			{
				// An empty level counts as success, which ends the recursion.
				if(objectList.Length == 0)
					return 1;

				for(int i=0; i< objectList.Length; i++)
				{				
					SVAppInfoLib vappInfo = rootVApp;
					if(objectList[i].type.Equals("VirtualApp"))
					{
						vappInfo = new SVAppInfoLib();
						vappInfo.strVAppName = (String)_GetPropFromMoref(objectList[i], "name");
						vappInfo.vmInfoList = new List<SVMInfoLib>();
						vappInfo.childVAppList = new List<SVAppInfoLib>();

						rootVApp.childVAppList.Add(vappInfo);
					}
					if(nBasicPropFlags!= 0)
						FillVMInfoList(ref vappInfo.vmInfoList, objectList[i], nBasicPropFlags, nExPropFlags);

					ManagedObjectReference[] subVApp = 
						(ManagedObjectReference[])_GetPropFromMoref(objectList[i], "resourcePool");

					if(subVApp.Length != 0)
					{
						// A failure at any depth is passed straight up, stopping the whole walk.
						if(GetVAppsRecursively(ref vappInfo, subVApp, nBasicPropFlags, nExPropFlags) == 0)
							return 0;
					}
				}
				return 1;
			}
			catch (Exception ex)
			{
				logger.Debug(logheader, "{0}", ex.ToString());
	    		return 0;
			}
		}

		/// <summary>
		/// Sorts in place by name with string.CompareTo.
		/// </summary>
		public	void SortVMInfoList(ref List<SVMInfoLib> vmInfoList)
		{
			vmInfoList.Sort(
				delegate(SVMInfoLib x, SVMInfoLib y)
				{ 
					return x.strName.CompareTo(y.strName);
				}
			  );
    	}

		/// <summary>
		/// True when any of bits 3, 4 or 6 is set, or when bit 12 is set. For example, 0x8 or
		/// 0x1000 gives true, while 0x22, with only bits 1 and 5, gives false.
		/// </summary>
		private bool CheckFullVMBasicPropFlags(UInt64 nBasicPropFlags)
		{
			if(!((nBasicPropFlags& (1<<4)) == 0 && (nBasicPropFlags& (1<<6)) == 0 &&
					(nBasicPropFlags & (1<<3)) == 0) || (nBasicPropFlags & (1<<12)) != 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns 1 without touching the list when the flags are zero; otherwise the bit test
		/// chooses the full or the summary fill.
		/// </summary>
		public int FillVMInfoList(ref List<SVMInfoLib> vmInfoList, ManagedObjectReference moref, 
			UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			bool needFullVMInfo = false;

			if(nBasicPropFlags == 0)
				return 1;		// nothing to get

			needFullVMInfo = CheckFullVMBasicPropFlags(nBasicPropFlags);

			if(needFullVMInfo)
			{
				return FillVMInfoList_Full(ref vmInfoList, moref, nBasicPropFlags, nExPropFlags);
			}
			else
			{
				return FillVMInfoList_Summary(ref vmInfoList, moref, nBasicPropFlags, nExPropFlags);
			}
		}

		/// <summary>
		/// Returns 0 only when the summary fetch fails. An exception during the fill still returns
		/// 1, leaving the list partly filled.
		/// </summary>
		public int FillVMInfoList_Summary(ref List<SVMInfoLib> vmInfoList, ManagedObjectReference moref,
			UInt64 nBasicPropFlags, Int32 nExPropFlags)
		{
			String logheader = "FillVMInfoList_Summary";

			ObjectContent[] oContents;

			if(vmUtils.GetVMSummaryListFromMoref(moref, out oContents, nBasicPropFlags, nExPropFlags) == 0)
				return 0;
			try
			{
				// Appends to the caller's list, so earlier entries, such as those from other
				// hosts, are kept.
				vmUtils.FillVMInfoListFromObjectContentList(ref vmInfoList, oContents, nBasicPropFlags, nExPropFlags);				
			}
			catch (Exception ex)
			{
				logger.Debug(logheader, "Failed [{0}]", ex.ToString());
			}

			logger.DebugLvl(logheader, 2, "End <<");
			
    		return 1;	
		}
		
	}
	
	
}
