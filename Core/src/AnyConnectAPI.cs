/*
 * Wraps a single AnyConnectMain instance behind a facade that reports every outcome as an ErcError
 * code. Init only stores the directories, version and callback, and Start refuses to run until all
 * four are non-null. Start then makes sure a "data" subdirectory holds OrgInfo.json, resets DNS
 * state through the callback for IPv4 and IPv6, and creates and starts the instance. Stop and
 * Uninit tear it down. The state-change methods forward to the running instance and quietly drop
 * the update when none exists, with _lock serializing all access to _main.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace Core
{
    /*
     * AnyConnectAPI: Api implementation for DNSCrypt proxy.
     */
    public class AnyConnectAPI
    {
        /// <summary>
        /// Explicit values are Failure = -1 and Success = 0, and ERROR_SUCCESS is an alias for 0.
        /// The members after it count on from there, so NotImplemented is 1 and OperationPending is
        /// 13.
        /// </summary>
        public enum ErcError
        {
            Failure = -1,
            Success = 0,
            ERROR_SUCCESS = Success,
            NotImplemented,
            NotFound,
            BadArguments,
            MemoryFull,
            NotInitialized,
            AlreadyInitialized,
            AlreadyStarted,
            AlreadyStopped,
            CreateDirectoryFailed,
            CreateFileFailed,
            ConfigurationNotFound,
            BadState,
            OperationPending
        }

		private string _bd;
		private string _wd;
        private IAnyConnectAPICallback _cb;
        private Core.AnyConnectMain _main;
        private string _anyConnectVersion;

        /// <summary>
        /// Start tests and assigns _main under this lock, so two concurrent Start calls cannot both
        /// create an instance.
        /// </summary>
        private readonly object _lock = new Object();

        public AnyConnectAPI() {
            _main = null;
			_cb = null;
            _anyConnectVersion = null;
			_bd = null;
			_wd = null;
        }

        /*
		 * Init API and binding callback functions.
         * 
         * Take API implementation type and callback functions as argument.
		 */
        public ErcError Init(string binaryDirectory, string workingDirectory, string anyConnectVersion, IAnyConnectAPICallback callback)
        {
			// Nothing is validated here; a null argument only shows up later, as NotInitialized
			// from Start. Calling Init again overwrites these fields even while an instance is
			// running.
			_wd = workingDirectory;
            _cb = callback;
			_bd = binaryDirectory;
            _anyConnectVersion = anyConnectVersion;

            
            // Ensure that any older DNSCrypt-proxy process is killed
            DnsCryptProxy.KillAll();

            return ErcError.Success;
        }

		public string GetWorkingDirectory() {
			return _wd;
		}

		/*
		 * Start
		 */
		public ErcError Start()
        {
			// This null check runs outside the lock.
			if(_wd == null || _bd == null || _cb == null || _anyConnectVersion == null ) {
				return ErcError.NotInitialized;
			}
			var dataDirectory = Path.Combine(_wd, "data");

			var rootOrgInfoPath = Path.Combine(_wd, "OrgInfo.json");
			var dataOrgInfoPath = Path.Combine(dataDirectory, "OrgInfo.json");

		    lock (_lock)
		    {
		        if (_main != null)
		        {
		            return ErcError.AlreadyStarted;
		        }

		        // Either location is enough. When only the data copy exists, the copy step below
		        // is skipped.
		        if (!File.Exists(rootOrgInfoPath) && !File.Exists(dataOrgInfoPath))
		        {
		            return ErcError.ConfigurationNotFound;
		        }
		        
                // Create missing work dir
		        if (!Directory.Exists(dataDirectory))
		        {
		            try
		            {
		                Directory.CreateDirectory(dataDirectory);
		            }
		            catch (Exception)
		            {
		                return ErcError.CreateDirectoryFailed;
		            }
		        }

                // Copy missing org info file
		        if (!File.Exists(dataOrgInfoPath))
		        {
		            try
		            {
						// The root file is expected here because the check above found at least
						// one of the two files and the data copy is absent. Any copy error becomes
						// CreateFileFailed.
						File.Copy(rootOrgInfoPath, dataOrgInfoPath);
		            }
		            catch (Exception)
		            {
		                return ErcError.CreateFileFailed;
		            }
		        }

				// Before the new instance starts, redirection is switched off with empty lists,
				// protection is reported Disabled and the effective user is cleared. The callback
				// therefore begins each run from a known state.
				_cb.ChangeDnsRedirection(AddressFamily.InterNetwork, false, new string[0], new uint[0], new string[0]);
				_cb.ChangeDnsRedirection(AddressFamily.InterNetworkV6, false, new string[0], new uint[0], new string[0]);

				_cb.DnsProtectionStateChanged(AddressFamily.InterNetwork, AnyConnectDnsProtectionState.Disabled);
				_cb.DnsProtectionStateChanged(AddressFamily.InterNetworkV6, AnyConnectDnsProtectionState.Disabled);

				_cb.EffectiveUserChanged(string.Empty);

				// Init must run before Start on the new instance.
				_main = new AnyConnectMain();
				_main.Init(_bd, dataDirectory, _anyConnectVersion, _cb);
				_main.Start();
			}

            return ErcError.Success;
		}

		/*
		 * Stop
		 */
		public ErcError Stop() {
			// Unlike Uninit, this reports AlreadyStopped when nothing is running.
			lock(_lock) {
				if(_main == null) {
					return ErcError.AlreadyStopped;
				}

				_main.Stop();
				_main.Uninit();
				_main = null;
			}
			return ErcError.Success;
		}

		/// <summary>
		/// Returns Success whether or not an instance existed. The stored directories and callback
		/// are kept, so Start can be called again without Init.
		/// </summary>
		public ErcError Uninit() {
			lock(_lock) {
				if(_main != null) {
					_main.Stop();
					_main.Uninit();
					_main = null;
				}
            }
            return ErcError.Success;
        }

        public ErcError VpnStateChanged(string jsonAnyConnectState) {
            try
            {
                // A parse failure or an exception from SetVpnState both end up as BadArguments.
                // Success is returned even when no instance is running to receive the state.
                var details = JSONHandler.Deserialize<AnyConnectVpnStateDetails>(jsonAnyConnectState);
                lock (_lock)
                {
                    if (_main != null)
                    {
                        _main.SetVpnState(details);
                    }
                }
                return ErcError.Success;
            }
            catch (Exception)
            {
            }
            return ErcError.BadArguments;
        }

        public ErcError UpgradeStateChanged(string jsonUpgradeState)
        {
            try
            {
                var details = JSONHandler.Deserialize<AnyConnectUpgradeStateDetails>(jsonUpgradeState);
                lock (_lock)
                {
                    if (_main != null)
                    {
                        _main.SetUpgradeState(details);
                    }
                }
                return ErcError.Success;
            }
            catch (Exception)
            {
            }
            return ErcError.BadArguments;
        }

        public ErcError SwgRunStateChanged(SwgRunState rs, SwgRunStateTransition rst, SwgRunStateError rse, int messagingResult)
        {
            try
            {
                lock (_lock)
                {
                    if (_main != null)
                    {
                        _main.SetSwgRunState(rs, rst, rse, messagingResult);
                    }
                }
                return ErcError.Success;
            }
            catch (OutOfMemoryException)
            {
                return ErcError.MemoryFull;
            }
            catch (Exception)
            {
            }
            return ErcError.BadArguments;
        }
    }
}
