using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVANOR.Cam.DataService.Contracts;
using IXVANOR.Cam.DataService.ValteRia.ApiClients;
using IXVANOR.Cam.DataService.ValteRia.Configuration;
using IXVANOR.Mapping.Tool.DataContracts;
using IXVANOR.Mapping.Tool.DataContracts.FileHandling;
using IXVANOR.Mapping.Tool.DataContracts.Filters;
using IXVANOR.Mapping.Tool.DataContracts.Models;
using IXVANOR.Mapping.Tool.DataContracts.Requests;
using Logger = IXVANOR.External.Logger;
using Machine = IXVANOR.Mapping.Tool.DataContracts.Models.Machine;
using ToolState = IXVANOR.Mapping.Tool.DataContracts.Models.ToolState;

namespace IXVANOR.Cam.DataService.ValteRia
{
	#region CamDataServiceClient

	/// <summary>
	/// Lifecycle: construct, Connect, data calls, Dispose. Each data call exists in a blocking and
	/// an async form, and the blocking form wraps the async one.
	/// </summary>
	public class CamDataServiceClient : ICamDataService, IDisposable
	{
		private bool _isDisposed;
		private bool _isInitialized;
		private readonly string _loginServiceAddress;
		/// <summary>
		/// Not readonly, because DoConnect fills it from the login response when the constructor
		/// received null or empty.
		/// </summary>
		private string _dataServiceAddress;
		private readonly string _interfaceModule;
		private readonly string _username;
		private readonly string _password;
		private readonly IWebProxy _proxy;
		private readonly bool _debugMode;
		private AuthenticationClient _authenticationClient;
		private LicenseApiClient _licenseApiClient;
		private CamApiClient _camApiClient;
		private Thread _licenseHeartbeatThread;
		private bool _isConnected;
		/// <summary>
		/// There is one token source per instance. It is cancelled in Dispose and never recreated.
		/// </summary>
		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		/// <summary>
		/// Whether the connection is established
		/// </summary>
		public bool IsConnected
		{
			get { return _isConnected; }
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="configurationAssemblyLocation">Assembly location (must contain a config file)</param>
		/// <param name="username">Username</param>
		/// <param name="password">Password</param>
		/// <param name="debugMode">If set to true the outgoing queries are pretty printed to log file</param>
		public CamDataServiceClient(string configurationAssemblyLocation, string username, string password, bool debugMode = false)
		{
			// OpenExeConfiguration opens the configuration file that belongs to the given path,
			// which is the path with ".config" appended.
			var exeConfigurationFile = ConfigurationManager.OpenExeConfiguration(configurationAssemblyLocation);
			if (exeConfigurationFile == null)
			{
				throw new ConfigurationErrorsException(
					string.Format(Properties.Resources.ConfigurationNotValid,
						configurationAssemblyLocation));
			}

			// The section must be registered under the name "globalLine" with type
			// GlobalLineConfiguration. Any other type yields null and the exception below.
			var globalLineSection = exeConfigurationFile.GetSection("globalLine") as GlobalLineConfiguration;
			if (globalLineSection == null)
			{
				throw new ConfigurationErrorsException(
					string.Format(Properties.Resources.GlobalLineConfigurationNotValid,
						configurationAssemblyLocation));
			}

			var loginServiceAddress = globalLineSection.LoginServiceAddress.Value;
			string dataServiceAddress = null;
			// DataServiceAddress is the only element checked for absence. When it is missing, the
			// address is taken from the login response in DoConnect.
			if (globalLineSection.DataServiceAddress != null)
			{
				dataServiceAddress = globalLineSection.DataServiceAddress.Value;
			}
			var interfaceModule = globalLineSection.InterfaceModule.Value;
			var proxy = globalLineSection.ProxySettings.CreateProxy();

			Logger.Logger.Info("IXVANOR GlobalLine/CloudLine configuration:");
			Logger.Logger.Info(String.Format("LoginServiceAddress: {0}", loginServiceAddress));
			Logger.Logger.Info(String.Format("DataServiceAddress: {0}", (dataServiceAddress ?? "(use data_service claim)")));
			Logger.Logger.Info(String.Format("InterfaceModule: {0}", interfaceModule));
			Logger.Logger.Info(String.Format("Username: {0}", username));
			// The mask keeps the password's length. A null password throws here, so both
			// constructors require a non-null password.
			string maskedPassword = new string('*', password.Length); // never log passwords
			Logger.Logger.Info(String.Format("Password: {0}", maskedPassword));
			Logger.Logger.Info(String.Format("Proxy: {0}", proxy));
			Logger.Logger.Info(String.Format("DebugMode: {0}", debugMode));

			_loginServiceAddress = loginServiceAddress;
			_dataServiceAddress = dataServiceAddress;
			_interfaceModule = interfaceModule;
			_username = username;
			_password = password;
			_proxy = proxy;
			_debugMode = debugMode;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="loginServiceAddress">Login servers address</param>
		/// <param name="dataServiceAddress">Data server address</param>
		/// <param name="interfaceModule">Name of interface module</param>
		/// <param name="username">Username</param>
		/// <param name="password">Password</param>
		/// <param name="proxy">Proxy server</param>
		/// <param name="debugMode">If set to true the outgoing queries are pretty printed to log file</param>
		public CamDataServiceClient(string loginServiceAddress, string dataServiceAddress, string interfaceModule,
			string username, string password, IWebProxy proxy = null, bool debugMode = false)
		{
			Logger.Logger.Info("IXVANOR GlobalLine/CloudLine configuration:");
			Logger.Logger.Info(String.Format("LoginServiceAddress: {0}", loginServiceAddress));
			Logger.Logger.Info(String.Format("DataServiceAddress: {0}", (dataServiceAddress ?? "(use data_service claim)")));
			Logger.Logger.Info(String.Format("InterfaceModule: {0}", interfaceModule));
			Logger.Logger.Info(String.Format("Username: {0}", username));
			// Same masking as in the configuration constructor; the password must not be null.
			string maskedPassword = new string('*', password.Length); // never log passwords
			Logger.Logger.Info(String.Format("Password: {0}", maskedPassword));
			Logger.Logger.Info(String.Format("DebugMode: {0}", debugMode));

			_loginServiceAddress = loginServiceAddress;
			_dataServiceAddress = dataServiceAddress;
			_interfaceModule = interfaceModule;
			_username = username;
			_password = password;
			_proxy = proxy;
			_debugMode = debugMode;
		}

		// Only server certificates that pass the standard validation are accepted.
		static CamDataServiceClient()
		{
			// The callback is process-wide. Assigning it here, on first use of this type, replaces
			// any callback the host set before. It then applies to every HTTPS connection in the
			// AppDomain, not only to this client's connections.
			ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Establishes the connection
		/// </summary>
		public void Connect()
		{
			Logger.Logger.TraceCall(() => Connect());
			// Connect does nothing once connected. Nothing in this class sets _isConnected back to
			// false.
			if (_isConnected)
				return;

			Logger.Logger.Info("Connecting IXVANOR GlobalLine/CloudLine environement...");
			DoConnect();
		}

		private void DoConnect()
		{
            try
            {
                // Authentication at login service:
                Logger.Logger.Trace(string.Format("Send login request to login server '{0}'...",
					 _loginServiceAddress));
                _authenticationClient = new AuthenticationClient(_loginServiceAddress, _username, _password, _proxy);
				// Login has to succeed first, because the data service address claim and every
				// HTTP client handed out by GetClient come from this authentication client.
				_authenticationClient.Login();

				// use this dataServiceAddress if not overridden from constructor
				if (string.IsNullOrEmpty(_dataServiceAddress))
				{
					_dataServiceAddress = _authenticationClient.GetDataServiceUrl();
				}

				// License scope:
				Logger.Logger.Trace(string.Format("Acquiring license on data service '{0}'...", _dataServiceAddress));
				// The factory lambda reads _dataServiceAddress each time it is invoked, not when
				// it is created. The address is already resolved above, before any client is
				// requested, and the doLogin flag is passed through unchanged.
				_licenseApiClient = new LicenseApiClient(
					(bool doLogin) => _authenticationClient.GetClient(_dataServiceAddress, doLogin),
					_dataServiceAddress);

				LicenseScopeResponse scopeResponse = null;
				RunSynchronously(async () =>
				{
					scopeResponse = await _licenseApiClient.CreateScopeAsync();
				});

				// The scope id is recorded at once, so the grant request, CamApiClient and the
				// scope's close in Dispose, also after a refused module, all carry the scope.
				_authenticationClient.SetLicenseScopeId(scopeResponse.LicenseScopeId);

				// A module missing from the scope is reported as UnauthorizedAccessException
				// carrying the module name. The catch below turns it into InitializationException.
				if (!scopeResponse.AllowedModules.Contains(_interfaceModule))
				{
					throw new UnauthorizedAccessException(_interfaceModule);
				}

				// License request:
				LicenseGrantResponse grantResponse = null;
				Logger.Logger.Trace(String.Format("License Scope: {0}", scopeResponse.LicenseScopeId));
				RunSynchronously(async () =>
				{
					grantResponse = await _licenseApiClient.GrantLicenseAsync(_interfaceModule);
				});

				if (!grantResponse.Granted)
				{
					throw new UnauthorizedAccessException(_interfaceModule);
				}

				// Setup heartbeat thread:
				Logger.Logger.Trace("Setting up license heartbeat...");
				// The heartbeat starts only after the grant succeeded. Its first heartbeat goes
				// out at once, then one every 30 seconds. It is a foreground thread, so the
				// process keeps running until Dispose cancels it.
				_licenseHeartbeatThread = new Thread(() => SendLicenseHeartbeat(_cancellationTokenSource.Token));
				_licenseHeartbeatThread.Start();

				// Create other API clients:
				_camApiClient = new CamApiClient(
					(bool doLogin) => _authenticationClient.GetClient(_dataServiceAddress, doLogin),
					_dataServiceAddress, _interfaceModule);

				// Both flags are set last, so any failure above leaves them false. Every data call
				// then throws InitializationException until a later Connect succeeds.
				_isInitialized = true;
				_isConnected = true;
			}
			catch (CommunicationException ex)
			{
				// Every failure path ends in InitializationException with the same resource
				// message. The original exception is not attached, so its message survives only in
				// the log.
				Logger.Logger.Error("Authentication error while initializing IXVANOR GlobalLine/CloudLine connection!");
				Logger.Logger.Error(string.Format("Message: {0}", ex.Message));
				_isInitialized = false;
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}
			catch (AuthenticationException ex)
			{
				Logger.Logger.Error("Authentication error while initializing IXVANOR GlobalLine/CloudLine connection!");
				Logger.Logger.Error(string.Format("Message: {0}", ex.Message));
				_isInitialized = false;
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}
			catch (UnauthorizedAccessException ex)
			{
				Logger.Logger.Error("Authorization error while initializing IXVANOR GlobalLine/CloudLine connection!");
				Logger.Logger.Error(string.Format("Message: {0}", ex.Message));
				_isInitialized = false;
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}
			catch (Exception ex)
			{
				Logger.Logger.Error("Error while initializing IXVANOR GlobalLine/CloudLine connection!");
				Logger.Logger.Error(ex.Message);
				_isInitialized = false;
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}
		 }
		#endregion

		#region ICamDataService implementation

			#region Heartbeat

		private void SendLicenseHeartbeat(CancellationToken cancellationToken)
		{
			// The ThreadAbortException raised by Abort in Dispose is caught so it does not surface
			// as an unhandled error. The runtime still rethrows it at the end of the catch, which
			// ends the thread.
			try
			{
				// The loop ends only through cancellation or a thread abort. A failed heartbeat is
				// logged as a warning and tried again on the next cycle.
				while (!cancellationToken.IsCancellationRequested)
				{
					try
					{
						RunSynchronously(async () =>
						{
							await _licenseApiClient.SendHeartbeatAsync();
						});
					}
					catch (Exception ex)
					{
						Logger.Logger.Warn("Exception occured during SendLicenseHeartbeat()");
						Logger.Logger.Warn(string.Format("Message: {0}", ex.Message));
					}
					// Waiting on the token's handle instead of sleeping lets Cancel in Dispose end
					// the wait at once, rather than after up to 30 seconds.
					cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(30));
				}
			}
			catch (ThreadAbortException)
			{ }
		}
		#endregion

			#region Tools

		/// <summary>
		/// Retrieves the state of the tools of a given IXVANOR GlobalLine/CloudLine authentication and tool Id
		/// </summary>
		/// <param name="toolId">Tool Id</param>
		/// <returns>True if tool is available</returns>
		public bool IsToolAvailable(string toolId)
		{
			var available = false;
			// The local is assigned inside the lambda, and RunSynchronously finishes the task
			// before the local is read. A failure therefore propagates as an exception instead of
			// returning the initial false.
			RunSynchronously(async () =>
			{
				available = await IsToolAvailableAsync(toolId);
			});
			return available;
		}

		/// <summary>
		/// Retrieves the state for a given IXVANOR GlobalLine/CloudLine authentication and tool Id asynchronously
		/// </summary>
		/// <param name="toolId">Tool Id</param>
		/// <returns>Task</returns>
		public async Task<bool> IsToolAvailableAsync(string toolId)
		{
			// Checked before any network call. The two flags only become true together, at the end
			// of a complete DoConnect.
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}
			return await _camApiClient.IsToolAvailableAsync(toolId);
		}

		/// <summary>
		/// Retrieves tool data of a given IXVANOR GlobalLine/CloudLine authentication and tool Id
		/// </summary>
		/// <param name="toolId">Tool Id</param>
		/// <returns>Tool</returns>
		public Tool GetTool(string toolId)
		{
			Tool tool = null;
			RunSynchronously(async () =>
			{
				tool = await GetToolAsync(toolId);
			});
			return tool;
		}

		/// <summary>
		/// Retrieves tool data of a given IXVANOR GlobalLine/CloudLine authentication and tool Id asynchronously
		/// </summary>
		/// <param name="toolId">Tool Id</param>
		/// <returns>Task</returns>
		public async Task<Tool> GetToolAsync(string toolId)
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}

			var tool = await _camApiClient.GetToolAsync(toolId);
			// Debug logging expects a non-null tool whose Parameters is non-null.
			if (_debugMode)
				LogTool(tool);

			return tool;
		}

		/// <summary>
		/// Retrieves the file package of specified asset with specified file type filter
		/// </summary>
		/// <param name="assetId">Asset Id</param>
		/// <param name="fileTypeFilter">FileType filter, or null if filter shall not be used</param>
		/// <returns>File package stream</returns>
		public Stream GetFilePackage(string assetId, MappingFileType? fileTypeFilter = null)
		{
			Stream filePackage = null;
			RunSynchronously(async () =>
			{
				filePackage = await GetFilePackageAsync(assetId, fileTypeFilter);
			});
			return filePackage;
		}

		/// <summary>
		/// Retrieves the file package of specified asset with specified file type filter
		/// </summary>
		/// <param name="assetId">Asset Id</param>
		/// <param name="fileTypeFilter">FileType filter, or null if filter shall not be used</param>
		/// <returns>Task</returns>
		public async Task<Stream> GetFilePackageAsync(string assetId, MappingFileType? fileTypeFilter = null)
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}

			// The stream is returned as received; this class neither reads nor disposes it.
			return await _camApiClient.GetFilePackageAsync(assetId, fileTypeFilter);
		}

		/// <summary>
		/// Retrieves the file infos of specified asset
		/// </summary>
		/// <param name="assetId">Asset Id</param>
		/// <returns>File infos</returns>
		public List<SolidConverterFileInfo> GetFileInfos(string assetId)
		{
			List<SolidConverterFileInfo> fileInfos = null;
			RunSynchronously(async () =>
			{
				fileInfos = await GetFileInfosAsync(assetId);
			});
			return fileInfos;
		}

		/// <summary>
		/// Retrieves the file infos of specified asset
		/// </summary>
		/// <param name="assetId">Asset Id</param>
		/// <returns>Task</returns>
		public async Task<List<SolidConverterFileInfo>> GetFileInfosAsync(string assetId)
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}

			var fileInfos = await _camApiClient.GetFileInfosAsync(assetId);
			if (_debugMode)
				LogFileInfos(fileInfos);

			return fileInfos;
		}

			#endregion

			#region Lists

		/// <summary>
		/// Retrieves tools data with a given IXVANOR GlobalLine/CloudLine authentication and request filter
		/// </summary>
		/// <param name="requestFilter">Request filter</param>
		/// <returns>Tools as mapped tools</returns>
		public List<Tool> GetTools(RequestFilter requestFilter)
		{
			List<Tool> tools = null;
			RunSynchronously(async () =>
			{
				tools = await GetToolsAsync(requestFilter);
			});
			return tools;
		}

		/// <summary>
		/// Retrieves tools data with a given IXVANOR GlobalLine/CloudLine authentication and request filter asynchronously
		/// </summary>
		/// <param name="requestFilter">Request filter</param>
		/// <returns>Tools as tool</returns>
		public async Task<List<Tool>> GetToolsAsync(RequestFilter requestFilter)
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}
			// The filter is logged before the query, so it appears in the log even when the
			// request fails.
			if(_debugMode)
				LogRequestFilter(requestFilter);

			var tools = await _camApiClient.QueryToolsAsync(requestFilter);
			if (_debugMode)
				LogTools(tools);

			return tools;
		}

		/// <summary>
		/// Retrieves list data of a given IXVANOR GlobalLine/CloudLine authentication and list Id
		/// </summary>
		/// <param name="toolListId">ToolList Id</param>
		/// <returns>Mapped tool list</returns>
		public MappedToolList GetMappedToolList(string toolListId)
		{
			MappedToolList toolList = null;
			RunSynchronously(async () =>
			{
				toolList = await GetMappedToolListAsync(toolListId);
			});
			return toolList;
		}

		/// <summary>
		/// Retrieves list data of a given IXVANOR GlobalLine/CloudLine authentication and list Id asynchronously
		/// </summary>
		/// <param name="toolListId">ToolList Id</param>
		/// <returns>Mapped tool list</returns>
		public async Task<MappedToolList> GetMappedToolListAsync(string toolListId)
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}

			var toolList = await _camApiClient.GetMappedListAsync(toolListId);
			if (_debugMode)
				LogMappedToolList(toolList);

			return toolList;
		}

		/// <summary>
		/// Retrieves tool data of a given IXVANOR GlobalLine/CloudLine authentication, list Id and list position
		/// as a MappedToolList.
		/// </summary>
		/// <param name="toolListId">ToolList Id</param>
		/// <param name="listPosition">List entry position</param>
		/// <returns>Tool</returns>
		public Tool GetToolMergedWithListMapping(string toolListId, int listPosition)
		{
			Tool tool = null;
			RunSynchronously(async () =>
			{
				tool = await GetToolMergedWithListMappingAsync(toolListId, listPosition);
			});
			return tool;
		}

		/// <summary>
		/// Retrieves tool data of a given IXVANOR GlobalLine/CloudLine authentication, list Id and list position
		/// asynchronously and returns the data as a MappedToolList.
		/// </summary>
		/// <param name="toolListId">ToolList Id</param>
		/// <param name="listPosition">List entry position</param>
		/// <returns>Tool</returns>
		public async Task<Tool> GetToolMergedWithListMappingAsync(string toolListId, int listPosition)
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}

			var tool = await _camApiClient.GetToolMergedWithListMappingAsync(toolListId, listPosition);
			if (_debugMode)
				LogTool(tool);

			return tool;
		}

		/// <summary>
		/// Returns whether a list with the given Id exists or not
		/// </summary>
		/// <param name="toolListId">ToolList Id</param>
		/// <returns>List exists?</returns>
		public bool ListExists(string toolListId)
		{
			var listExists = false;
			RunSynchronously(async () =>
			{
				listExists = await ListExistsAsync(toolListId);
			});
			return listExists;
		}

		/// <summary>
		/// Returns whether a list with the given Id exists or not asynchronously
		/// </summary>
		/// <param name="toolListId">ToolList Id</param>
		/// <returns>List exists?</returns>
		public async Task<bool> ListExistsAsync(string toolListId)
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}
			return await _camApiClient.ListExistsAsync(toolListId);
		}

		/// <summary>
		/// Retrieves the tool list with the given Id
		/// </summary>
		/// <param name="toolListId">ToolList Id</param>
		/// <returns>Tool list</returns>
		public ToolList GetToolList(string toolListId)
		{
			ToolList toolList = null;
			RunSynchronously(async () =>
			{
				toolList = await GetToolListAsync(toolListId);
			});
			return toolList;
		}

		/// <summary>
		/// Retrieves the tool list with the given Id asynchronously
		/// </summary>
		/// <param name="toolListId">ToolList Id</param>
		/// <returns>Tool list</returns>
		public async Task<ToolList> GetToolListAsync(string toolListId)
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}

			var toolList = await _camApiClient.GetListAsync(toolListId);
			if (_debugMode)
				LogToolList(toolList);

			return toolList;
		}

		/// <summary>
		/// Retrieves simple tool lists data with a given IXVANOR GlobalLine/CloudLine authentication and optional filter parameters
		/// </summary>
		/// <param name="materialId">Optional material Id</param>
		/// <param name="machineId">Optional machine Id</param>
		/// <param name="ncProgramId">Optional ncProgram Id</param>
		/// <param name="workpieceDescription">Optional workpiece description (leading wildcard allowed, e.g. '*W42E' or '{4340}')</param>
		/// <param name="toolListId">Optional toolList Id</param>
		/// <returns>Tool lists</returns>
		public List<SimpleToolList> GetToolLists(string materialId = "", string machineId = "", string ncProgramId = "", 
			string workpieceDescription = "", string toolListId = "")
		{
			List<SimpleToolList> toolLists = null;
			RunSynchronously(async () =>
			{
				toolLists = await GetToolListsAsync(materialId, machineId, ncProgramId, workpieceDescription, toolListId);
			});
			return toolLists;
		}

		/// <summary>
		/// Retrieves simple tool lists data with a given IXVANOR GlobalLine/CloudLine authentication and optional filter parameters asynchronously
		/// </summary>
		/// <param name="materialId">Optional material Id</param>
		/// <param name="machineId">Optional machine Id</param>
		/// <param name="ncProgramId">Optional ncProgram Id</param>
		/// <param name="workpieceDescription">Optional workpiece description (leading wildcard allowed, e.g. '*W42E' or '{4340}')</param>
		/// <param name="toolListId">Optional toolList Id</param>
		/// <returns>Tool lists</returns>
		public async Task<List<SimpleToolList>> GetToolListsAsync(string materialId = "", string machineId = "", string ncProgramId = "",
			string workpieceDescription = "", string toolListId = "")
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}

			// Filter values are passed through as given; their defaults are empty strings, not
			// null.
			var toolLists = await _camApiClient.GetListsAsync(materialId, machineId, ncProgramId, workpieceDescription, 
				toolListId);
			if (_debugMode)
				LogToolLists(toolLists);

			return toolLists;
		}

		/// <summary>
		/// Sends the specified list to the data service
		/// </summary>
		/// <param name="toolList">ToolList</param>
		/// <param name="deleteExistingList">Whether a new list should replace an existing one with the same Id</param>
		/// <param name="deleteExistingEntries">Specifies which entries should be deleted when the list is recreated</param>
		/// <returns>Success</returns>
		public bool TransferList(ToolList toolList, bool deleteExistingList, ToolListEntryTypeFlags? deleteExistingEntries)
		{
			bool transferred = false;
			RunSynchronously(async () =>
			{
				transferred = await TransferListAsync(toolList, deleteExistingList, deleteExistingEntries);
			});
			return transferred;
		}

		/// <summary>
		/// Sends the specified list to the data service asynchronously
		/// </summary>
		/// <param name="toolList">ToolList</param>
		/// <param name="deleteExistingList">Whether a new list should replace an existing one with the same Id</param>
		/// <param name="deleteExistingEntries">Specifies which entries should be deleted when the list is recreated</param>
		/// <returns>Success</returns>
		public async Task<bool> TransferListAsync(ToolList toolList, bool deleteExistingList, ToolListEntryTypeFlags? deleteExistingEntries)
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}
			// deleteExistingList chooses between replacing and merging. deleteExistingEntries goes
			// unchanged to either call, and the bool result comes from the API client.
			if(deleteExistingList)
				return await _camApiClient.CreateOrReplaceListAsync(toolList, deleteExistingEntries);

			return await _camApiClient.MergeListAsync(toolList, deleteExistingEntries);
		}

		/// <summary>
		/// Retrieves the Ixvanor GlobalLine or IXVANOR Cloud Line system data
		/// </summary>
		/// <returns>SystemInfo object</returns>
		public SystemInfo GetSystemData()
		{
			SystemInfo systemInfo = null;
			RunSynchronously(async () =>
			{
				systemInfo = await GetSystemDataAsync();
			});
			return systemInfo;
		}

		/// <summary>
		/// Retrieves the Ixvanor GlobalLine or IXVANOR Cloud Line system data asynchronously
		/// </summary>
		/// <returns>SystemInfo object</returns>
		public async Task<SystemInfo> GetSystemDataAsync()
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}

			var systemInfo = await _camApiClient.GetSystemDataAsync();
			if (_debugMode)
				LogSystemData(systemInfo);

			return systemInfo;
		}

			#endregion

			#region Machines

		/// <summary>
		/// Retrieves machines data with a given IXVANOR GlobalLine/CloudLine authentication
		/// </summary>
		/// <returns>A list of machines</returns>
		public List<Machine> GetMachines()
		{
			List<Machine> machines = null;
			RunSynchronously(async () =>
			{
				machines = await GetMachinesAsync();
			});
			return machines;
		}

		/// <summary>
		/// Retrieves machines data with a given IXVANOR GlobalLine/CloudLine authentication asynchronously
		/// </summary>
		/// <returns>A list of machines</returns>
		public async Task<List<Machine>> GetMachinesAsync()
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}

			var machines = await _camApiClient.GetMachinesAsync();
			if (_debugMode)
				LogMachines(machines);

			return machines;
		}

		#endregion

		#region  Tool State
		/// <summary>
		/// Retrieves the state of the tools with given tool Id
		/// </summary>
		/// <param name="toolId">Tool Id</param>
		/// <returns>A list of tool states</returns>
		public List<ToolState> GetToolStates(string toolId)
		{
			List<ToolState> states = null;
			RunSynchronously(async () =>
			{
				states = await GetToolStatesAsync(toolId);
			});
			return states;
		}

		/// <summary>
		/// Retrieves the state for a given tool Id asynchronously
		/// </summary>
		/// <param name="toolId">Tool Id</param>
		/// <returns>A list of tool states</returns>
		public async Task<List<ToolState>> GetToolStatesAsync(string toolId)
		{
			if (!_isInitialized || !_isConnected)
			{
				throw new InitializationException(Properties.Resources.InitializationFailureMessage);
			}

			var states = await _camApiClient.GetToolStatesAsync(toolId);
			if (_debugMode)
				LogToolStates(states);

			return states;
		}

		#endregion

		#region Log methods

		private void LogTool(Tool tool)
		{
			Logger.Logger.Trace(GetToolLog(tool));
			foreach (var parameter in tool.Parameters)
			{
				Logger.Logger.Trace(Log(parameter));
			}
			Logger.Logger.Trace("---");
		}

		private string GetToolLog(Tool tool)
		{
			return string.Format("{0} / {1} / {2} / {3} / {4}",
				tool.Id, tool.ClassId, tool.GroupId, tool.ToolType, tool.UnitOfMeasure);
		}

		private string Log(Parameter parameter)
		{
			var sb = new StringBuilder();
			// A parameter and its values are built into one string with "\n" separators, so they
			// appear as a single log entry.
			sb.Append(string.Format("[{0} / {1} / {2} / {3} / {4}]\n",
				parameter.Id, parameter.Description, parameter.MaxLength, parameter.MaxPrecision, parameter.UnitName));
			foreach(ParameterValue val in parameter.Values)
			{
				// Null entries in Values are skipped.
				if (val == null)
					continue;
				sb.Append(string.Format("[{0}] {1} (KeyVal: {2} / {3} / {4})\n",
					val.Index, val.Value, val.KeyValue1, val.KeyValue2, val.KeyValue3));
			}
			return sb.ToString();
		}

		private void LogTools(List<Tool> tools)
		{
			Logger.Logger.Trace("'{0}' tools recieved:", tools.Count);
		}

		private void LogRequestFilter(RequestFilter requestFilter)
		{
			Logger.Logger.Trace("[RequestFilter]");
			Logger.Logger.Trace(String.Format("ClassId: {0}", requestFilter.ClassId));
			Logger.Logger.Trace(String.Format("ParameterIds: {0}", string.Join("|", requestFilter.ParameterIds)));
			Logger.Logger.Trace("ParameterFilters:");
			// ParameterFilters may be null, in which case nothing is logged under the heading.
			foreach (var filter in requestFilter.ParameterFilters ?? Enumerable.Empty<ParameterFilter>())
			{
				LogParameterFilter(filter);
			}

			// ChangedSince is logged only when both the date and its comparer are set.
			if (requestFilter.ChangedSince.HasValue && requestFilter.ChangedSinceComparer.HasValue)
			{
				Logger.Logger.Trace(String.Format("ChangedSince: {0} {1} ({2})",
					requestFilter.ChangedSinceComparer.Value.ToSign(),
					requestFilter.ChangedSince.Value,
					requestFilter.ChangedSince.Value.ToIxvanorTimestamp()));
			}
		}

		private void LogParameterFilter(ParameterFilter parameterFilter)
		{
			Logger.Logger.Trace(String.Format("{0} {1} {2} ({3})",
				parameterFilter.Id,
				parameterFilter.CompareExpression.ToSign(),
				parameterFilter.Value,
				parameterFilter.ValueType.Name));
		}

		private void LogFileInfos(IEnumerable<SolidConverterFileInfo> fileInfos)
		{
			foreach (var fileInfo in fileInfos)
			{
				Logger.Logger.Trace($"{fileInfo.FileName} / {fileInfo.FileType} / {fileInfo.MediaType} / {fileInfo.LastModified}");
			}
		}

		private void LogSystemData(SystemInfo systemInfo)
		{
			Logger.Logger.Trace("[System data]");
			Logger.Logger.Trace(string.Format("[{0}] {1}", "UserId", systemInfo.UserId));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "Language", systemInfo.Language));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "DataLanguage", systemInfo.DataLanguage));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "ConnectionString", systemInfo.ConnectionString));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "ProviderName", systemInfo.ProviderName));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "DataSource", systemInfo.DataSource));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "InitialCatalog", systemInfo.InitialCatalog));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "Hotfix", systemInfo.Hotfix));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "HotfixVersion", systemInfo.HotfixVersion));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "FileVersion", systemInfo.FileVersion));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "CadDestination", systemInfo.CadDestination));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "FileCreationTimeUtc", systemInfo.FileCreationTimeUtc));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "ServerUrl", systemInfo.ServerUrl));
		}

		private void LogMachines(List<Machine> machines)
		{
			Logger.Logger.Trace("[Machines]");
			foreach (var machine in machines)
			{
				Logger.Logger.Trace(string.Format("[{0}] {1}", "Machine Id", machine.Id));
				Logger.Logger.Trace(string.Format("[{0}] {1}", "Machine Name", machine.Name));
			}
		}

		private void LogToolStates(List<ToolState> states)
		{
			Logger.Logger.Trace("[States]");
			foreach (var state in states)
			{
				Logger.Logger.Trace(string.Format("[{0}] {1}", "State Id", state.Id));
				Logger.Logger.Trace(string.Format("[{0}] {1}", "State Number", state.StateNumber));
				Logger.Logger.Trace(string.Format("[{0}] {1}", "State Name", state.Name));
				Logger.Logger.Trace(string.Format("[{0}] {1}", "State Note", state.Note));
			}
		}

		private void LogToolLists(List<SimpleToolList> toolLists)
		{
			Logger.Logger.Trace("'{0}' tool lists recieved:", toolLists.Count);
		}

		private void LogToolList(ToolList toolList)
		{
			Logger.Logger.Trace(string.Format("[{0}]", toolList.Id));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "NcProgramId", toolList.NcProgramId));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "WorkpieceDescription", toolList.WorkpieceDescription));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "WorkPlan", toolList.WorkPlan));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "WorkProcess", toolList.WorkProcess));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "MaterialId", toolList.MaterialId));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "MachineId", toolList.MachineId));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "MachineGroupId", toolList.MachineGroupId));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "Fixture", toolList.Fixture));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "Note", toolList.Note));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "PrimaryStateId", toolList.PrimaryStateId));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "SecondaryStateId", toolList.SecondaryStateId));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "WorkpieceClassId", toolList.WorkpieceClassId));
			Logger.Logger.Trace(string.Format("[{0}] {1}", "UserName", toolList.UserName));
			foreach (var entry in toolList.ToolListEntries)
			{
				Logger.Logger.Trace(string.Format("[{0} / {1} / TN: {2} / DN: {3}]",
					entry.EntryId, entry.Type, entry.ToolNumber, entry.DuploNumber));
				
				// Entries without offset registers are tolerated, but ToolListEntries itself must
				// be non-null.
				foreach (var register in entry.OffsetRegisters ?? new List<ToolListEntryOffsetRegister>())
				{
					Logger.Logger.Trace(string.Format("Len Off: {0} / Len: {1} / Rad Off: {2} / Rad: {3} / Cut Rad: {4} / H: {5}",
						register.LengthOffsetRegister, register.NominalLength, register.RadiusOffsetRegister, 
						register.Radius, register.CuttingEdgeRadius, register.Height));
				}
			}
		}

		private void LogMappedToolList(MappedToolList toolList)
		{
			Logger.Logger.Trace(GetMappedToolListLog(toolList));
			foreach (var parameter in toolList.Parameters)
			{
				Logger.Logger.Trace(Log(parameter));
			}
			Logger.Logger.Trace("---");
		}

		private string GetMappedToolListLog(MappedToolList toolList)
		{
			return string.Format("{0} / {1} / {2}",
				toolList.Id, toolList.ClassId, toolList.GroupId);
		}

		#endregion

		#region Synchronous API call functions

		// Runs an asynchronous function synchronously
		private void RunSynchronously(Func<Task> asyncAction)
		{
			try
			{
				// This blocks the calling thread until the task finishes. The task runs on a
				// thread-pool thread, so its awaits don't wait for the caller's synchronization
				// context (a UI thread's, say) that this call blocks. The blocking wrappers
				// read their captured local only after this returns, so by then the local holds
				// the task result or the exception has already propagated.
				Task.Run(asyncAction).GetAwaiter().GetResult();
			}
			catch (AggregateException ex) // throws to caller the orignal (not aggregated) exception
			{
				// With exactly one inner exception the caller sees that exception instead of the
				// aggregate. With several, the aggregate is rethrown unchanged.
				if (ex.InnerExceptions.Count == 1)
					throw ex.InnerExceptions[0];
				throw;
			}
		}
		#endregion

		#region IDisposable implementation

		/// <summary>
		/// The finalizer only marks the instance disposed; see Dispose(bool).
		/// </summary>
		~CamDataServiceClient()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_isDisposed)
			{
				// The flag is set before any cleanup, so repeated Dispose calls do nothing.
				_isDisposed = true;
				// Cleanup runs only for an explicit Dispose. On the finalizer path the thread,
				// token source and licence client are left alone.
				if (disposing)
				{
					try
					{
						// Cancelling first lets the heartbeat loop leave its wait and exit on its
						// own. Abort is reached only if the thread is still alive.
						_cancellationTokenSource.Cancel();
						if (_licenseHeartbeatThread != null && _licenseHeartbeatThread.IsAlive)
						{
							try
							{
								_licenseHeartbeatThread.Abort();
							}
							catch (Exception)
							{ }
						}
					}
					catch (Exception)
					{ }
					try
					{
						// Closing the scope runs on a thread-pool thread and is waited on. Any
						// failure is ignored so Dispose never throws, including the case where
						// Connect never created a licence client.
						Task.Run(() => _licenseApiClient.CloseScopeAsync().GetAwaiter().GetResult())
							.Wait();
					}
					catch (Exception)
					{ }
				}
			}
		}
		#endregion

	}
	#endregion
}
