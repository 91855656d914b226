/*
 * Builds one process-wide set of override settings from *.flag files in a folder and two hash
 * strings in the registry. GetFlags creates the shared instance under a static lock, and its
 * constructor runs the same InnerRefresh pass that Refresh later repeats on that instance. Each
 * pass resets most properties to defaults, lists and lower-cases the file names, reads the
 * registry hashes, then walks the names once. Presence-only names are OR-ed into booleans, and
 * value-carrying files are opened and parsed. Most read or parse errors are logged and skipped,
 * but some escape the pass and stop it before the remaining files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using Microsoft.Win32;

namespace Core
{
    /// <summary>
    /// Snapshot of override settings built from *.flag files in FlagFolder and from the service's
    /// registry Restrictions values. One shared instance is handed out by GetFlags and reloaded in
    /// place by Refresh.
    /// </summary>
    public class Flags
    {
        /// <summary>
        /// Guards creation of the single shared instance only. Loading and reloading use _lock.
        /// </summary>
        private static readonly object s_lock = new object();
        /// <summary>
        /// Optional override for FlagFolder. Being static, it is shared by the whole process, and
        /// it is read and written without either lock. InnerRefresh copies FlagFolder into a local
        /// once per pass, so changing this while a pass runs affects only the next refresh.
        /// </summary>
        private static string s_flagFolder = null;
        /// <summary>
        /// The single shared instance. GetFlags assigns it only after the constructor's load
        /// returns. If that load throws, the field stays null and the next GetFlags call builds and
        /// loads a fresh object.
        /// </summary>
        private static Flags s_flags;
        /// <summary>
        /// Bare, lower-cased file names from the most recent listing. InnerRefresh clears it before
        /// each listing and adds a name only when that refresh was given a logger.
        /// GetFoundFlagNames returns a copy taken under _lock.
        /// </summary>
        private readonly List<string> _fileList = new List<string>();
        /// <summary>
        /// Serialises InnerRefresh and GetFoundFlagNames. Property getters do not take it, so a
        /// reader running during Refresh can see values partway between reset and re-read.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// The default gap between vetted probes, restored on every refresh when no override file
        /// is present.
        /// </summary>
        public const int DefaultVettedProbeTimeBetweenProbes = 60;
        /// <summary>
        /// Set when either the method file or a zero or negative interval file picks the vetted
        /// probe method during the current pass. It is used only to warn when both do.
        /// </summary>
        private bool vettedMethodsSet = false;

        /// <summary>
        /// Private, so GetFlags is the only way to get an instance. The load runs before the
        /// constructor returns, so the object handed out already holds the folder's settings. If
        /// the load throws, construction fails and nothing is stored.
        /// </summary>
        private Flags(ILogging logger)
        {
            InnerRefresh(logger);
        }

        /// <summary>
        /// Static and process-wide. Setting it before the first GetFlags call makes the very first
        /// load read the chosen folder; after that, a Refresh is needed before a new folder is
        /// read.
        /// </summary>
        public static string FlagFolder
        {
            get
            {
                // A null or empty override falls back to the machine-wide application data folder.
                // The value is read at the start of each refresh, so setting it affects the next
                // Refresh, not the current one.
                if (string.IsNullOrEmpty(s_flagFolder))
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PririRen\\ERC");
                // A non-empty override is returned exactly as set. Nothing checks that it exists,
                // and a relative path resolves against the process's current directory when the
                // folder is listed.
                return s_flagFolder;
            }
            // Any value is accepted. A path that does not exist or cannot be listed makes the next
            // refresh see no flag files, leaving the reset defaults in place.
            set { s_flagFolder = value; }
        }

        /// <summary>
        /// Selected by include_site_local_anycast_resolvers.flag. IgnoreAnyCast applies when the
        /// file is absent.
        /// </summary>
        public enum IncludeAnyCastSiteResolverEnum
        {
            /// <summary>
            /// The reset default, also chosen when the file's trimmed first line is exactly
            /// "ignore".
            /// </summary>
            IgnoreAnyCast,
            /// <summary>
            /// Chosen when the trimmed first line of include_site_local_anycast_resolvers.flag is
            /// exactly "any". "ANY" or "Any" does not match.
            /// </summary>
            AnyEntryAnyCast,
            /// <summary>
            /// Chosen by the file's presence, by a first line of "all", or by any first line that
            /// matches none of the three words.
            /// </summary>
            AllEntiesAnyCast
        }

        /// <summary>
        /// Null unless use_debug_resolver.flag is present; then it holds a fixed address, and the
        /// file's contents are not read.
        /// </summary>
        public string UseDebugResolver { get; private set; }
        /// <summary>
        /// Null unless use_testing_a_records_source_from_file.flag is present; then it holds the
        /// file's trimmed first line, or a fixed host name when that line is missing or blank.
        /// </summary>
        public string UseTestingARecordsSourceFromFile { get; private set; }
        /// <summary>
        /// Null unless use_testing_aaaa_records_source_from_file.flag is present; filled by the
        /// same first-line rule and fallback as the A-record property.
        /// </summary>
        public string UseTestingAAAARecordsSourceFromFile { get; private set; }
        /// <summary>
        /// Null unless use_dogfood_resolver.flag is present; then it holds a fixed address, and the
        /// file's contents are not read.
        /// </summary>
        public string UseDogfoodResolver { get; private set; }
        /// <summary>
        /// Set by resolver_candidates.flag: the cloud resolver addresses to use instead of the
        /// built-in ones, one per line. Null when the file is absent.
        /// </summary>
        public List<string> ResolverCandidates { get; private set; }
        /// <summary>
        /// Set by tunnel_probe_address.flag: the address the IP Protection tunnel probe connects
        /// to instead of the built-in one. Null when the file is absent.
        /// </summary>
        public string TunnelProbeAddress { get; private set; }
        /// <summary>
        /// Set by azure_metadata_address.flag: the address of the instance metadata service the
        /// Azure test asks instead of the built-in one. Null when the file is absent.
        /// </summary>
        public string AzureMetadataAddress { get; private set; }
        /// <summary>
        /// Set by skip_download_jitter.flag. Like the other presence-only booleans, it is reset to
        /// false at the start of each refresh and turned on by an exact match against a lower-cased
        /// file name.
        /// </summary>
        public bool SkipDownloadJitter { get; private set; }
        public bool stallOnShutdownForFifteenMinutes { get; private set; }
        /// <summary>
        /// Set by skip_upgrades.flag. upgrade_in_place.flag sets UpgradeInPlaceIsSet separately,
        /// and both can be true after one pass.
        /// </summary>
        public bool SkipUpgradesIsSet { get; private set; }
        /// <summary>
        /// Set by force_ipblock_on.flag. force_ipblock_off.flag sets ForceIpBlockOffIsSet on its
        /// own, so both can be true at once; this class records both without choosing between them.
        /// </summary>
        public bool ForceIpBlockOnIsSet { get; private set; }
        public bool ForceIpBlockOffIsSet { get; private set; }
        /// <summary>
        /// Set by iple_verbose_output.flag, a name that differs from the property's.
        /// </summary>
        public bool TurnOnIPLEVerboseOutput { get; private set; }
        public bool ForceTransparentIsSet { get; private set; }
        public bool UpgradeInPlaceIsSet { get; private set; }
        /// <summary>
        /// Set by force_off.flag, independently of force_transparent.flag, which sets
        /// ForceTransparentIsSet.
        /// </summary>
        public bool ForceOffIsSet { get; private set; }
        /// <summary>
        /// Reset to 5000 on each refresh. max_iplist_size.flag replaces it with whatever int.Parse
        /// makes of the first line, with no range check, so "0" or "-1" is stored as written.
        /// </summary>
        public int MaxIpListSize { get; private set; }
        /// <summary>
        /// Set by enable_probes.flag. The file name does not share the property's name, so search
        /// for the file name when tracing where the value comes from.
        /// </summary>
        public bool EnableTelemetry { get; private set; }
        public bool UseCustomIpFilterLists { get; private set; }
        public bool DumpIPFilterLists { get; private set; }
        /// <summary>
        /// Zero when no MTU flag file was read or when it held 0. Any other value lies between 68
        /// and 1500, because the refresh clamps it into that range.
        /// </summary>
        public uint UmbrellaMTU { get; private set; }
        /// <summary>
        /// Null when neither customer_network_probe.flag nor customer_network_probe_list.flag was
        /// read in this pass. Either file can leave an empty list, for example when its first line
        /// is blank, so readers may see null, empty or filled.
        /// </summary>
        public List<string> CustomerNetworkProbeNameList { get; private set; }
        public bool IgnoreVA { get; private set; }
        public bool IgnoreTLSComputation { get; private set; }
        public bool IgnoreNetwork { get; private set; }
        /// <summary>
        /// Set by include_linklocal4.flag. IncludeLinkLocal6 comes from include_linklocal6.flag,
        /// and the two are independent.
        /// </summary>
        public bool IncludeLinkLocal4 { get; private set; }
        public bool IncludeLinkLocal6 { get; private set; }
        public bool IPLEDump { get; private set; }
        /// <summary>
        /// Set by force_identity.flag. disable_identity.flag sets DisableIdentityIsSet separately,
        /// and both can be true in the same pass.
        /// </summary>
        public bool ForceIdentityIsSet { get; private set; }
        public bool DisableIdentityIsSet { get; private set; }
        /// <summary>
        /// The trimmed first line of upgrade_track.flag. It is null until a refresh reads that file
        /// successfully.
        /// </summary>
        public string UpgradeTrackOverride { get; private set; }
        /// <summary>
        /// Filled by int.Parse from the trimmed first line of dns_timeout_override.flag, and zero
        /// until that file parses. Any int is accepted, including zero and negatives.
        /// </summary>
        public int DnsTimeoutOverrideValue { get; private set; }
        /// <summary>
        /// Reset to 5 on each refresh. system_resolver_check.flag replaces it with any int on its
        /// trimmed first line, with no range check.
        /// </summary>
        public int SystemResolverCheckOnFailureValue { get; private set; }
        public bool UseLegacyBindingOrder { get; private set; }
        /// <summary>
        /// -1 means no usable recovery_options.flag in this pass. The file can give the value in
        /// decimal, hex, binary or octal, and a file value that converts to -1, such as "-1", looks
        /// the same as no file.
        /// </summary>
        public int RecoveryOptions { get; private set; }
        public bool DisableIPLECRC32Optimization { get; private set; }
        public bool DisableIPLECaching { get; private set; }
        public bool DisableIPLETransactions { get; private set; }
        public bool EnableIPLEPersistentLayer { get; private set; }
        public bool Enable4 { get; private set; }
        public bool Enable6 { get; private set; }
        public bool Disable4 { get; private set; }
        /// <summary>
        /// Set by state_tracing.flag, a name that differs from the property's.
        /// </summary>
        public bool TraceStateChanges { get; private set; }
        public bool Disable6 { get; private set; }
        public OrgInfoData OrgMigrationOverride { get; private set; }
        /// <summary>
        /// True only after loglevel.flag named a level other than OFF in this pass.
        /// LogLevelOverride holds DEBUG even while this is false, so this flag is what separates a
        /// real override from the default.
        /// </summary>
        public bool LogLevelIsOverridden { get; private set; }
        /// <summary>
        /// Reset to 3072 on each refresh. tls_maximum_level_override.flag can replace it with any
        /// int from its trimmed first line; no range is enforced here.
        /// </summary>
        public int TLSMaximumLevel { get; private set; }
        public bool QuickProtection { get; private set; }
        /// <summary>
        /// Maximum filter block size, reset to 5000 and read from the first line of
        /// tls_filter_block_override.flag. It and the next five values are clamped to zero or more
        /// when their line is present; the two CPU bounds are also capped at 100.
        /// </summary>
        public int IPLEMaximumFilterBlockProcessingSize { get; private set; }
        /// <summary>
        /// Reset to 1000; read from the second line of tls_filter_block_override.flag.
        /// </summary>
        public int IPLEMaximumFilterBlockProcessingSizeLowerLimit { get; private set; }
        /// <summary>
        /// Reset to 50000; read from the third line of that file.
        /// </summary>
        public int IPLEMaximumFilterBlockProcessingSizeUpperLimit { get; private set; }
        /// <summary>
        /// Reset to 5000; read from the fourth line of that file.
        /// </summary>
        public int IPLEFilterBlockIntermezzo { get; private set; }
        /// <summary>
        /// Reset to 1000; read from the fifth line of that file.
        /// </summary>
        public int IPLEFilterBlockIntermezzoLowerLimit { get; private set; }
        /// <summary>
        /// Reset to 30000; read from the sixth line of that file.
        /// </summary>
        public int IPLEFilterBlockIntermezzoUpperLimit { get; private set; }
        /// <summary>
        /// Reset to 80, read from the eighth line, and kept within 0 to 100.
        /// </summary>
        public int IPLEFilterBlockCPUUsageUpperBound { get; private set; }
        /// <summary>
        /// Reset to 50, read from the seventh line, and kept within 0 to 100.
        /// </summary>
        public int IPLEFilterBlockCPUUsageLowerBound { get; private set; }
        /// <summary>
        /// Reset to true. Only the ninth line of tls_filter_block_override.flag can change it, by
        /// reading "true" or "false".
        /// </summary>
        public bool IPLEResetToBaseBeforeEveryListApply { get; private set; }
        public LogType LogLevelOverride { get; private set; }
        /// <summary>
        /// True only after the first line of dcp_loglevel.flag named a level other than OFF;
        /// otherwise DCP_LogLevelOverride stays OFF.
        /// </summary>
        public bool DCP_LogLevelIsOverridden { get; private set; }
        public LogType DCP_LogLevelOverride { get; private set; }
        /// <summary>
        /// True only when dcp_loglevel.flag has a second line equal to "deep" after trimming,
        /// whether or not the level on the first line took effect.
        /// </summary>
        public bool DCP_DeepLoggingOverride { get; private set; }
        public bool PPPSkipDNSProtection { get; private set; }
        /// <summary>
        /// Stored as a double but filled from a whole unsigned number of minutes in
        /// download_interval_minutes.flag. Zero is both the reset value and the value a file of "0"
        /// produces.
        /// </summary>
        public double UpgradeDownloadIntervalInMinutesOverride { get; private set; }
        /// <summary>
        /// Interface names read line by line from dns_protection_ignore_interface_list.flag. The
        /// set uses the default string comparer, so lookups are exact and case-sensitive, and each
        /// refresh replaces it with a new set.
        /// </summary>
        public HashSet<string> DNSProtectionIgnoreInterfaceList { get; private set; }
        /// <summary>
        /// Interface descriptions from dns_protection_ignore_interface_desc_list.flag, kept under
        /// the same exact, case-sensitive rules and also replaced on each refresh.
        /// </summary>
        public HashSet<string> DNSProtectionIgnoreInterfaceListByDescription { get; private set; }
        /// <summary>
        /// Starts empty on every refresh. Lines in hypervbaremetal.flag beginning with description+
        /// or description- add or remove lower-cased entries.
        /// </summary>
        public List<string> HyperVBareMetalDescriptionList { get; private set; }
        /// <summary>
        /// Starts each refresh with one built-in lower-case entry. driver+ and driver- lines in
        /// hypervbaremetal.flag add to or remove from it, so even the built-in entry can be
        /// removed.
        /// </summary>
        public List<string> HyperVBareMetalDriverList { get; private set; }
        /// <summary>
        /// Starts empty on every refresh and is edited by description lines in hypervazure.flag.
        /// </summary>
        public List<string> HyperVAzureDescriptionList { get; private set; }
        /// <summary>
        /// Starts each refresh with one built-in entry and is edited by driver lines in
        /// hypervazure.flag.
        /// </summary>
        public List<string> HyperVAzureDriverList { get; private set; }

        /// <summary>
        /// Reset to IgnoreAnyCast each refresh; the enum values above list how the flag file
        /// chooses among them.
        /// </summary>
        public IncludeAnyCastSiteResolverEnum IncludeAnyCastSiteLocalResolvers
        {
            get; private set;
        }

        /// <summary>
        /// The whole text of swg_org_config.flag, trimmed. It is null until a refresh reads that
        /// file, and a read failure is logged and leaves the earlier value.
        /// </summary>
        public string SwgOrgConfig { get; private set; }
        /// <summary>
        /// Filled by the same whole-file rule, from swg_device_config.flag.
        /// </summary>
        public string SwgDeviceConfig { get; private set; }
        /// <summary>
        /// Filled by the same whole-file rule, from swg_common_config.flag.
        /// </summary>
        public string SwgCommonConfig { get; private set; }

        /// <summary>
        /// From the first line of sync_interval.flag as an unsigned number. It is separate from
        /// SyncIntervalMinutesOverride, which comes from sync_interval_minutes.flag.
        /// </summary>
        public uint SyncInterval { get; private set; }
        public bool DisableServerCertificateFailureOptimization { get; private set; }
        /// <summary>
        /// Trimmed StopHash text from the service's registry Restrictions key, or null when the key
        /// or value is missing or is not a string. The refresh logs only a masked placeholder for
        /// it.
        /// </summary>
        public string CannotStopServiceWithoutKey { get; private set; }
        /// <summary>
        /// Trimmed UninstallHash text from the same key, under the same null rules and the same
        /// masked logging.
        /// </summary>
        public string CannotUninstallServiceWithoutKey { get; private set; }

        /// <summary>
        /// From the trimmed first line of dnssuffixlistcheckinterval.flag. Any int is accepted, and
        /// it is zero until that file supplies one.
        /// </summary>
        public int DnsSuffixListCheckInterval { get; private set; }

        /// <summary>
        /// Selected by force_probe_type.flag. Unknown means no forced type.
        /// </summary>
        public enum probeTypesForForcedProbeFlag
        {
            Unknown,
            /// <summary>
            /// Chosen when the first line upper-cases to exactly "A", so "a" also works but " a"
            /// does not.
            /// </summary>
            A,
            /// <summary>
            /// Chosen when the first line upper-cases to exactly "TXT", so "txt" and "Txt" select
            /// it as well.
            /// </summary>
            Txt
        }

        /// <summary>
        /// Selected by force_vetted_probe_method.flag, or implied by a zero interval (full) or a
        /// negative interval (vetted). The enum names are matched case-insensitively against the
        /// file.
        /// </summary>
        public enum VettedProbeMethod
        {
            /// <summary>
            /// Also chosen when the interval file holds 0.
            /// </summary>
            full,
            /// <summary>
            /// Also chosen when the interval file holds a negative number.
            /// </summary>
            vetted,
            /// <summary>
            /// The value each refresh starts from.
            /// </summary>
            unvetted,
        }

        /// <summary>
        /// Unknown unless force_probe_type.flag names A or TXT.
        /// </summary>
        public probeTypesForForcedProbeFlag ForceProbeType { get; private set; }

        /// <summary>
        /// Set by vetted_probe_disable.flag. It does not touch the probe method or the interval,
        /// which come from their own files.
        /// </summary>
        public bool VettedProbesDisabled { get; private set; }

        /// <summary>
        /// Reset to 60 each refresh. vetted_probe_time_between_probes.flag can replace it with any
        /// int, and a value of zero or less also picks the probe method.
        /// </summary>
        public int VettedProbeTimeBetweenProbes { get; private set; }

        /// <summary>
        /// True only when the interval file's first line parsed as an int, even if that int equals
        /// the default 60.
        /// </summary>
        public bool VettedProbeTimeBetweenProbesOverridden { get; private set; }

        /// <summary>
        /// Reset to unvetted each refresh. A positive interval leaves it alone; only the method
        /// file or a zero or negative interval writes it.
        /// </summary>
        public VettedProbeMethod vettedProbeMethodFlag { get; private set; }

        /// <summary>
        ///     Produces an array of flag file names (ending in .flag) that were found last time the Flags.InnerRefresh was called
        /// </summary>
        public string[] GetFoundFlagNames()
        {
            // Returns a copy, so callers cannot change the recorded list or see it change during a
            // later refresh.
            lock (_lock)
            {
                return _fileList.ToArray();
            }
        }
        public bool AuditNICRegistryChanges { get; private set; }
        /// <summary>
        /// Reset to 0 each refresh. fail_org_migrate_on_verify.flag can set any int from its
        /// trimmed first line.
        /// </summary>
        public int failOrgMigrateOnVerify { get; private set; }
        public bool dumpTestConfigFiles { get; private set; }
        public bool VeryVerboseHashCalculationUPNTracing { get; private set; }
        /// <summary>
        /// Reset to -1 each refresh. iple_hard_limit.flag accepts any int, so a file holding -1
        /// cannot be told apart from no file.
        /// </summary>
        public int IPLEHardLimit { get; private set; }

        /// <summary>
        /// Set by do_not_restore_gateway.flag. IgnoreAzureTestAndRestoreGateways comes from a
        /// separate file, and both can be true in the same pass.
        /// </summary>
        public bool DoNotAttemptToRestoreGateways { get; private set; }
        public bool IgnoreAzureTestAndRestoreGateways { get; private set; }
        /// <summary>
        /// -1 when restart_after_min.flag is absent or holds no positive number; otherwise a count
        /// of minutes greater than zero.
        /// </summary>
        public int RestartAfterMin { get; private set; }

        /// <summary>
        /// Runs one full load under _lock: reset, folder listing, registry hashes, then one pass
        /// over the file names. A null logger is accepted, since every logger call is guarded, but
        /// it leaves GetFoundFlagNames empty. If an exception escapes a branch, the instance holds
        /// the defaults plus the settings from files handled before the failure.
        /// </summary>
        private void InnerRefresh(ILogging logger)
        {
            // Holding the lock across all file and registry reads means that a second Refresh
            // started meanwhile waits, then runs a full pass of its own.
            lock (_lock)
            {
                // Every refresh first puts these properties back to their defaults. Deleting a
                // flag file therefore takes effect on the next Refresh instead of leaving the old
                // override in place.
                TurnOnIPLEVerboseOutput = false;
                SkipUpgradesIsSet = false;
                ForceIpBlockOffIsSet = false;
                ForceIpBlockOnIsSet = false;
                ForceTransparentIsSet = false;
                UpgradeInPlaceIsSet = false;
                ForceOffIsSet = false;
                EnableTelemetry = false;
                // The list-size default, which stays when max_iplist_size.flag is absent or fails
                // to parse.
                MaxIpListSize = 5000;
                // A null resolver string means its file was absent in this pass. Each one is set
                // again only by its own file in the loop.
                UseDebugResolver = null;
                UseTestingARecordsSourceFromFile = null;
                UseTestingAAAARecordsSourceFromFile = null;
                SkipDownloadJitter = false;
                stallOnShutdownForFifteenMinutes = false;
                // Zero stands for no MTU override; a nonzero value can only come from the MTU flag
                // file.
                UmbrellaMTU = 0;
                TLSMaximumLevel = 3072;
                // Null rather than empty, which lets customer_network_probe.flag detect, by a null
                // check, that no probe list was set earlier in this pass.
                CustomerNetworkProbeNameList = null;
                IgnoreVA = false;
                IgnoreTLSComputation = false;
                IgnoreNetwork = false;
                UseDogfoodResolver = null;
                // Null for these three means no file was read. For ResolverCandidates, an empty
                // list instead means the file was present but held no valid address.
                ResolverCandidates = null;
                TunnelProbeAddress = null;
                AzureMetadataAddress = null;
                ForceIdentityIsSet = false;
                DisableIdentityIsSet = false;
                UseCustomIpFilterLists = false;
                DumpIPFilterLists = false;
                UseLegacyBindingOrder = false;
                OrgMigrationOverride = null;
                RecoveryOptions = -1;
                Enable4 = false;
                DisableIPLECRC32Optimization = false;
                DisableIPLECaching = false;
                DisableIPLETransactions = false;
                EnableIPLEPersistentLayer = false;                
                // These nine defaults are what a blank, missing or unparsable line of
                // tls_filter_block_override.flag leaves in place.
                IPLEMaximumFilterBlockProcessingSize = 5000;
                IPLEMaximumFilterBlockProcessingSizeLowerLimit = 1000;
                IPLEMaximumFilterBlockProcessingSizeUpperLimit = 50000;
                IPLEFilterBlockIntermezzo = 5000;
                IPLEFilterBlockIntermezzoLowerLimit = 1000;
                IPLEFilterBlockIntermezzoUpperLimit = 30000;
                IPLEFilterBlockCPUUsageUpperBound = 80;
                IPLEFilterBlockCPUUsageLowerBound = 50;
                // The one boolean among the block settings; only the ninth line of the override
                // file changes it.
                IPLEResetToBaseBeforeEveryListApply = true;
                Disable4 = false;
                TraceStateChanges = false;
                Enable6 = false;
                Disable6 = false;
                LogLevelIsOverridden = false;
                LogLevelOverride = LogType.DEBUG;
                DCP_LogLevelIsOverridden = false;
                // The DCP level starts at OFF, with its override flag cleared and deep logging
                // off.
                DCP_LogLevelOverride = LogType.OFF;
                DCP_DeepLoggingOverride = false;
                PPPSkipDNSProtection = false;
                // New collections are created here rather than cleared. Code that kept a reference
                // from an earlier refresh still holds the old contents, while the new objects are
                // filled by this pass.
                DNSProtectionIgnoreInterfaceList = new HashSet<string>();
                DNSProtectionIgnoreInterfaceListByDescription = new HashSet<string>();
                IncludeAnyCastSiteLocalResolvers = IncludeAnyCastSiteResolverEnum.IgnoreAnyCast;
                DisableServerCertificateFailureOptimization = false;
                // Declared after this method. Zero is its no-override value, kept when
                // sync_interval_minutes.flag is absent or does not parse.
                SyncIntervalMinutesOverride = 0;
                UpgradeDownloadIntervalInMinutesOverride = 0;
                // Stays null unless dns_battle_params.flag passes its range checks later in this
                // pass.
                DnsBattleParams = null;
                CannotStopServiceWithoutKey = null;
                CannotUninstallServiceWithoutKey = null;
                HyperVBareMetalDescriptionList = new List<string>();
                HyperVBareMetalDriverList = new List<string>();
                // The built-in bare-metal driver entry is already lower-case. A driver- line in
                // the flag file is lower-cased too, so it can match this entry exactly and remove
                // it.
                HyperVBareMetalDriverList.Add(".*vmsproxyhnic.sys.*");
                HyperVAzureDescriptionList = new List<string>();
                HyperVAzureDriverList = new List<string>();
                // The built-in entry of the Azure driver list, added again each pass because the
                // list was just recreated.
                HyperVAzureDriverList.Add(".*netvsc.sys.*");
                IncludeLinkLocal4 = false;
                IncludeLinkLocal6 = false;
                // The resolver-check default, kept unless system_resolver_check.flag parses.
                SystemResolverCheckOnFailureValue = 5;
                IPLEDump = false;
                AuditNICRegistryChanges = false;
                ForceProbeType = probeTypesForForcedProbeFlag.Unknown;
                QuickProtection = false;
                VettedProbesDisabled = false;
                VettedProbeTimeBetweenProbes = DefaultVettedProbeTimeBetweenProbes;
                VettedProbeTimeBetweenProbesOverridden = false;
                vettedProbeMethodFlag = VettedProbeMethod.unvetted;
                // Cleared so that the warnings about competing method choices consider only files
                // seen in this pass.
                vettedMethodsSet = false;
                failOrgMigrateOnVerify = 0;
                dumpTestConfigFiles = false;
                VeryVerboseHashCalculationUPNTracing = false;
                IPLEHardLimit = -1;
                DoNotAttemptToRestoreGateways = false;
                IgnoreAzureTestAndRestoreGateways = false;
                RestartAfterMin = -1;

                // Read once into a local, so every path built during this pass uses the same
                // folder even if FlagFolder changes on another thread meanwhile.
                string folder = FlagFolder;
                string[] files;
                // A missing or unreadable folder is treated as "no flag files", so every setting
                // keeps the defaults assigned above.
                try
                {
                    // Returns the paths, including the folder, of matching files directly inside
                    // it; subfolders are not searched. The order of the names is not guaranteed,
                    // which matters where two files write the same setting.
                    files = Directory.GetFiles(folder, "*.flag");
                }
                catch (Exception)
                {
                    // An empty array makes both loops below do nothing, so a missing folder
                    // behaves like an empty one.
                    files = new string[0];
                }

                // Cleared before the loop so the recorded names describe this pass, including the
                // case where the listing failed and nothing is added.
                _fileList.Clear();
                // Each entry is rewritten in place to its lower-case bare name, which later
                // branches join back onto folder to open the file. Windows treats file names
                // case-insensitively by default, so opening by the lowered name still finds the
                // file.
                for (uint i = 0; i < files.Length; ++i)
                {
                    // The whole path is lower-cased before the name is taken, and every test below
                    // is an exact lowercase compare. So "Skip_Upgrades.FLAG" on disk still matches
                    // "skip_upgrades.flag".
                    files[i] = Path.GetFileName(files[i].ToLowerInvariant());
                    // Names are recorded for GetFoundFlagNames only when a logger is given. A
                    // refresh without a logger leaves that list empty, even though the flags
                    // themselves are still applied.
                    if (logger != null)
                    {
                        // Names are logged here, before any file is opened, so the log shows the
                        // whole folder even if a later branch throws.
                        logger.LogInfo("Found flag: {0}", files[i]);
                        _fileList.Add(files[i]);
                    }
                }

                CannotStopServiceWithoutKey = null;
                // The restriction hash is read from HKLM under the service key's Restrictions
                // subkey. A missing key or value leaves it null. A non-string value makes the cast
                // throw, which is caught and also leaves it null.
                try
                {
                    RegistryKey regSwgRestrictions = null;
                    // OpenSubKey with only a name opens the key read-only and returns null when
                    // the key is absent. The null checks below handle that case without an
                    // exception.
                    var regUmbrellaRC = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Umbrella_RC");
                    if (regUmbrellaRC != null)
                    {
                        regSwgRestrictions = regUmbrellaRC.OpenSubKey("Restrictions");
                        if (regSwgRestrictions != null)
                        {
                            CannotStopServiceWithoutKey = (string) regSwgRestrictions.GetValue("StopHash");
                        }
                    }
                }
                catch (Exception e)
                {
                    if (logger != null)
                    {
                        logger.LogVerbose("could not access StopHash under restricitons {0}", e);
                    }
                }
                // A null value skips the trim and the log line, so the property stays null.
                if (CannotStopServiceWithoutKey != null)
                {
                    try
                    {

                        // Only surrounding whitespace is removed. The value is masked in the log
                        // so the hash itself is never written out.
                        CannotStopServiceWithoutKey = CannotStopServiceWithoutKey.Trim();
                        if (logger != null)
                        {
                            logger.LogInfo("CannotStopServiceWithoutKey: *********************");
                        }
                    }
                    catch (Exception e)
                    {
                        if (logger != null)
                        {
                            logger.LogInfo("CannotStopServiceWithoutKey error {0}", e.Message);
                        }
                    }
                }

                // Starts from null, so a missing value or a failed read ends as null, matching the
                // stop hash.
                CannotUninstallServiceWithoutKey = null;
                // The same lookup as StopHash, but for UninstallHash. Failures here are swallowed
                // without logging.
                try
                {
                    RegistryKey regSwgRestrictions = null;
                    var regUmbrellaRC = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Umbrella_RC");
                    if (regUmbrellaRC != null)
                    {
                        regSwgRestrictions = regUmbrellaRC.OpenSubKey("Restrictions");
                        if (regSwgRestrictions != null)
                        {
                            CannotUninstallServiceWithoutKey = (string) regSwgRestrictions.GetValue("UninstallHash");
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Same trim and masked logging as the stop hash.
                if (CannotUninstallServiceWithoutKey != null)
                {
                    try
                    {

                        CannotUninstallServiceWithoutKey = CannotUninstallServiceWithoutKey.Trim();
                        if (logger != null)
                        {
                            logger.LogInfo("CannotUninstallServiceWithoutKey: *********************");
                        }
                    }
                    catch (Exception e)
                    {
                        if (logger != null)
                        {
                            logger.LogInfo("CannotUninstallServiceWithoutKey error {0}", e.Message);
                        }
                    }
                }

                // Boolean flags accumulate with OR across the whole folder, so once a matching
                // file is seen its flag stays true for the rest of this pass. File order only
                // matters for the value-carrying files handled further down.
                foreach (var file in files)
                {
                    // Each comparison is against the whole lower-cased name. A file such as
                    // "skip_upgrades (2).flag" is listed by the scan but matches nothing.
                    DisableServerCertificateFailureOptimization = DisableServerCertificateFailureOptimization || (file == "disable_server_certificate_failure_optimization.flag");
                    SkipUpgradesIsSet = SkipUpgradesIsSet || (file == "skip_upgrades.flag");
                    UpgradeInPlaceIsSet = UpgradeInPlaceIsSet || (file == "upgrade_in_place.flag");
                    ForceIpBlockOnIsSet = ForceIpBlockOnIsSet || (file == "force_ipblock_on.flag");
                    TurnOnIPLEVerboseOutput = TurnOnIPLEVerboseOutput || (file == "iple_verbose_output.flag");
                    ForceIpBlockOffIsSet = ForceIpBlockOffIsSet || (file == "force_ipblock_off.flag");
                    ForceTransparentIsSet = ForceTransparentIsSet || (file == "force_transparent.flag");
                    ForceOffIsSet = ForceOffIsSet || (file == "force_off.flag");
                    EnableTelemetry = EnableTelemetry || (file == "enable_probes.flag");
                    UseCustomIpFilterLists = UseCustomIpFilterLists || (file == "custom_ip_filter_lists.flag");
                    DumpIPFilterLists = DumpIPFilterLists || (file == "dump_ip_filter_lists.flag");
                    SkipDownloadJitter = SkipDownloadJitter || (file == "skip_download_jitter.flag");
                    stallOnShutdownForFifteenMinutes = stallOnShutdownForFifteenMinutes || (file == "stall_one_shutdown_for_fifteen_minutes.flag");
                    IgnoreVA = IgnoreVA || (file == "ignore_va.flag");
                    IgnoreTLSComputation = IgnoreTLSComputation || (file == "ignore_tls_computation.flag");
                    IgnoreNetwork = IgnoreNetwork || (file == "ignore_network.flag");
                    ForceIdentityIsSet = ForceIdentityIsSet || (file == "force_identity.flag");
                    DisableIdentityIsSet = DisableIdentityIsSet || (file == "disable_identity.flag");
                    UseLegacyBindingOrder = UseLegacyBindingOrder || (file == "legacy_binding_order.flag");
                    // enable6.flag and disable6.flag set separate booleans, and both can be true
                    // after one pass.
                    Enable6 = Enable6 || (file == "enable6.flag");
                    Disable6 = Disable6 || (file == "disable6.flag");
                    // Enable4 and Disable4 likewise come from separate files and are not
                    // reconciled here.
                    Enable4 = Enable4 || (file == "enable4.flag");
                    DisableIPLECRC32Optimization = DisableIPLECRC32Optimization || (file == "disable_iple_crc32_optimization.flag");
                    DisableIPLECaching = DisableIPLECaching || (file == "disable_iple_caching.flag");
                    EnableIPLEPersistentLayer = EnableIPLEPersistentLayer || (file == "enable_iple_persistant_layer.flag");                    
                    DisableIPLETransactions = DisableIPLETransactions || (file == "disable_iple_transactions.flag");
                    Disable4 = Disable4 || (file == "disable4.flag");
                    TraceStateChanges = TraceStateChanges || (file == "state_tracing.flag");
                    PPPSkipDNSProtection = PPPSkipDNSProtection || (file == "ppp_skip_dns_protection.flag");
                    IncludeLinkLocal4 = IncludeLinkLocal4 || (file == "include_linklocal4.flag");
                    IncludeLinkLocal6 = IncludeLinkLocal6 || (file == "include_linklocal6.flag");
                    IPLEDump = IPLEDump || (file == "iple_dump.flag");
                    AuditNICRegistryChanges = AuditNICRegistryChanges || (file == "audit_nic_registry_changes.flag");
                    QuickProtection = QuickProtection || (file == "quick_protection.flag");
                    VettedProbesDisabled = VettedProbesDisabled || (file == "vetted_probe_disable.flag");
                    VeryVerboseHashCalculationUPNTracing = VeryVerboseHashCalculationUPNTracing || (file == "very_verbose_hash_calculation_upn_tracing.flag");
                    DoNotAttemptToRestoreGateways = DoNotAttemptToRestoreGateways || (file == "do_not_restore_gateway.flag");
                    IgnoreAzureTestAndRestoreGateways = IgnoreAzureTestAndRestoreGateways || (file == "ignore_szure_and_restore_gateway.flag");
                    dumpTestConfigFiles = dumpTestConfigFiles || (file == "dump_test_config_files.flag");

                    // Each line edits the lists that start from the reset defaults. "driver+" or
                    // "description+" appends an entry, and "driver-" or "description-" removes an
                    // exact entry; the 7 and 12 are those prefix lengths. Lines are lower-cased
                    // first, so entries compare case-insensitively. For example,
                    // "driver-.*netvsc.sys.*" removes the built-in Azure driver pattern. Adding a
                    // duplicate or removing a missing entry only logs a warning.
                    if (file == "hypervazure.flag")
                    {
                        // This read sits outside any try. An unreadable file throws out of
                        // InnerRefresh, and the files after it in the loop are not processed.
                        string[] lines = File.ReadAllLines(Path.Combine(folder, file));
                        // An empty file skips the edits, but the resulting lists are still logged
                        // below.
                        if (lines.Length > 0)
                        {
                            foreach (var ifilter in lines)
                            {
                                // The lowered copy feeds both the prefix test and the stored
                                // entry; the original line appears only in the warning for an
                                // unknown prefix.
                                string ifilterLower = ifilter.ToLower();

                                if (ifilterLower.StartsWith("driver+"))
                                {
                                    // Everything after "driver+" is kept untrimmed, so "driver+ x"
                                    // stores " x" with its leading space, and a later "driver-x"
                                    // would not remove it.
                                    string deviceFilter = ifilterLower.Substring(7);
                                    deviceFilter = deviceFilter.ToLower();
                                    // The Contains check keeps the list free of duplicates, which
                                    // is why one Remove call below clears an entry completely.
                                    if (HyperVAzureDriverList.Contains(deviceFilter))
                                    {
                                        logger?.LogWarn("{0} already in hyper-v Azure driver list\n", deviceFilter);
                                    }
                                    else
                                    {
                                        HyperVAzureDriverList.Add(deviceFilter);
                                    }
                                }
                                else if (ifilterLower.StartsWith("driver-"))
                                {
                                    string deviceFilter = ifilterLower.Substring(7);
                                    deviceFilter = deviceFilter.ToLower();
                                    // Remove returns false when no entry equals the text exactly.
                                    // The list is then unchanged, and only the warning is logged.
                                    if (!HyperVAzureDriverList.Remove(deviceFilter))
                                    {
                                        logger?.LogWarn("Could not find {0} to remove from hyper-v Azure driver list\n", deviceFilter);
                                    }
                                }
                                else if (ifilterLower.StartsWith("description+"))
                                {
                                    // The twelve characters of "description+" are dropped; for
                                    // example, "description+virtual nic" stores "virtual nic".
                                    string deviceFilter = ifilterLower.Substring(12);
                                    deviceFilter = deviceFilter.ToLower();
                                    if (HyperVAzureDescriptionList.Contains(deviceFilter))
                                    {
                                        logger?.LogWarn("{0} already in hyper-v Azure description list\n", deviceFilter);
                                    }
                                    else
                                    {
                                        HyperVAzureDescriptionList.Add(deviceFilter);
                                    }
                                }
                                else if (ifilterLower.StartsWith("description-"))
                                {
                                    string deviceFilter = ifilterLower.Substring(12);
                                    deviceFilter = deviceFilter.ToLower();
                                    if (!HyperVAzureDescriptionList.Remove(deviceFilter))
                                    {
                                        logger?.LogWarn("Could not find {0} to remove from hyper-v (for Azure) description list\n", deviceFilter);
                                    }
                                }
                                else
                                {
                                    // Lines with no known prefix, including blank lines, only
                                    // produce this warning.
                                    logger?.LogWarn("line (for Azure) must start with driver-,driver+,description+ or description- {0}\n", ifilter);
                                }
                            }
                        }

                        // The resulting lists are logged each time this file is read, including
                        // any built-in entries that were not removed.
                        logger?.LogInfo("Final HyperVAzure list:");
                        logger?.LogInfo("\tdrivers:");
                        foreach (var driv in HyperVAzureDriverList)
                        {
                            logger?.LogInfo("\t\t{0}", driv);
                        }
                        logger?.LogInfo("\tdescriptions:");
                        foreach (var d in HyperVAzureDescriptionList)
                        {
                            logger?.LogInfo("\t\t{0}", d);
                        }
                        logger?.LogInfo("Final HyperVAzure list END");
                    }

                    // The same line format and rules as hypervazure.flag, applied to the
                    // bare-metal lists.
                    if (file == "hypervbaremetal.flag")
                    {
                        // Also outside a try, so a read error here ends the pass in the same way.
                        string[] lines = File.ReadAllLines(Path.Combine(folder, file));
                        if (lines.Length > 0)
                        {
                            foreach (var ifilter in lines)
                            {
                                string ifilterLower = ifilter.ToLower();

                                if (ifilterLower.StartsWith("driver+"))
                                {
                                    string deviceFilter = ifilterLower.Substring(7);
                                    deviceFilter = deviceFilter.ToLower();
                                    if (HyperVBareMetalDriverList.Contains(deviceFilter))
                                    {
                                        logger?.LogWarn("{0} already in hyper-v driver list\n", deviceFilter);
                                    }
                                    else
                                    {
                                        HyperVBareMetalDriverList.Add(deviceFilter);
                                    }
                                }
                                else if (ifilterLower.StartsWith("driver-"))
                                {
                                    string deviceFilter = ifilterLower.Substring(7);
                                    deviceFilter = deviceFilter.ToLower();
                                    if (!HyperVBareMetalDriverList.Remove(deviceFilter))
                                    {
                                        logger?.LogWarn("Could not find {0} to remove from hyper-v driver list\n", deviceFilter);
                                    }
                                }
                                else if (ifilterLower.StartsWith("description+"))
                                {
                                    string deviceFilter = ifilterLower.Substring(12);
                                    deviceFilter = deviceFilter.ToLower();
                                    if (HyperVBareMetalDescriptionList.Contains(deviceFilter))
                                    {
                                        logger?.LogWarn("{0} already in hyper-v description list\n", deviceFilter);
                                    }
                                    else
                                    {
                                        HyperVBareMetalDescriptionList.Add(deviceFilter);
                                    }
                                }
                                else if (ifilterLower.StartsWith("description-"))
                                {
                                    string deviceFilter = ifilterLower.Substring(12);
                                    deviceFilter = deviceFilter.ToLower();
                                    if (!HyperVBareMetalDescriptionList.Remove(deviceFilter))
                                    {
                                        logger?.LogWarn("Could not find {0} to remove from hyper-v description list\n", deviceFilter);
                                    }
                                }
                                else
                                {
                                    logger?.LogWarn("line must start with driver-,driver+,description+ or description- {0}\n", ifilter);
                                }
                            }
                        }

                        logger?.LogInfo("Final HyperVBareMetal list:");
                        logger?.LogInfo("\tdrivers:");
                        foreach (var driv in HyperVBareMetalDriverList)
                        {
                            logger?.LogInfo("\t\t{0}", driv);
                        }
                        logger?.LogInfo("\tdescriptions:");
                        foreach (var d in HyperVBareMetalDescriptionList)
                        {
                            logger?.LogInfo("\t\t{0}", d);
                        }
                        logger?.LogInfo("Final HyperVBareMetal list END");
                    }

                    // The file's presence alone selects AllEntiesAnyCast. Its first line, trimmed
                    // and case-sensitive, can change that to "any", "all" or "ignore"; any other
                    // text or an empty file keeps AllEntiesAnyCast.
                    if (file == "include_site_local_anycast_resolvers.flag")
                    {
                        // Set before the read, so an unreadable file still leaves AllEntiesAnyCast
                        // and only logs the error.
                        IncludeAnyCastSiteLocalResolvers = IncludeAnyCastSiteResolverEnum.AllEntiesAnyCast;
                        try
                        {
                            // Only the first line matters. For example, " any " selects
                            // AnyEntryAnyCast after trimming, while "Any" matches nothing and
                            // keeps AllEntiesAnyCast.
                            string[] lines = File.ReadAllLines(Path.Combine(folder, file));
                            if (lines.Length > 0)
                            {
                                string status = lines[0].Trim();
                                // The three tests are separate ifs, but a trimmed line can equal
                                // at most one of the words, so their order does not matter.
                                if ("any".Equals(status))
                                {
                                    IncludeAnyCastSiteLocalResolvers = IncludeAnyCastSiteResolverEnum.AnyEntryAnyCast;
                                }
                                if ("all".Equals(status))
                                {
                                    IncludeAnyCastSiteLocalResolvers = IncludeAnyCastSiteResolverEnum.AllEntiesAnyCast;
                                }
                                if ("ignore".Equals(status))
                                {
                                    IncludeAnyCastSiteLocalResolvers = IncludeAnyCastSiteResolverEnum.IgnoreAnyCast;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("IncludeAnyCastSiteLocalResolvers error {0}", e.Message);
                            }
                        }
                    }
                    // This single-name file applies only while the list is still null.
                    // customer_network_probe_list.flag always replaces the list. So whichever
                    // order the folder returns them in, the list file wins when both are present.
                    if (file == "customer_network_probe.flag")
                    {
                        if (CustomerNetworkProbeNameList == null)
                        {
                            try
                            {
                                // Only the first line is read, and later lines are ignored. The
                                // name is trimmed but not split on commas, so "a,b" is stored as
                                // one name.
                                var reader = File.OpenText(Path.Combine(folder, file));
                                string link = reader.ReadLine();
                                // The list is created before the emptiness check, so an empty file
                                // yields an empty list rather than null.
                                CustomerNetworkProbeNameList = new List<string>();
                                if (!string.IsNullOrEmpty(link))
                                {
                                    CustomerNetworkProbeNameList.Add(link.Trim());
                                }

                                if (logger != null)
                                {
                                    logger.LogInfo("CustomerNetworkProbeName: {0}", string.Join(",", CustomerNetworkProbeNameList.ToArray()));
                                }
                                reader.Close();
                            }
                            catch (Exception e)
                            {
                                if (logger != null)
                                {
                                    logger.LogInfo("CustomerNetworkProbeName error {0}", e.Message);
                                }
                            }
                        }
                    }

                    if (file == "customer_network_probe_list.flag")
                    {
                        // Set to empty before the try. If the file cannot be opened, the result is
                        // an empty list, not null, and customer_network_probe.flag is then skipped
                        // for the rest of the pass.
                        CustomerNetworkProbeNameList = new List<string>();
                        try
                        {
                            var reader = File.OpenText(Path.Combine(folder, file));
                            // Only the first line is read; names on later lines are ignored.
                            string link = reader.ReadLine();
                            CustomerNetworkProbeNameList = new List<string>();
                            if (!string.IsNullOrEmpty(link))
                            {
                                // Comma-separated names are trimmed and de-duplicated, keeping
                                // first-seen order. For example, "a, b,a" gives [a, b]. Empty
                                // entries such as in "a,,b" are kept as empty strings.
                                CustomerNetworkProbeNameList = link.Split(',').Select(s => s.Trim()).Distinct().ToList();
                            }
                            reader.Close();

                            if (logger != null)
                            {
                                logger.LogInfo("CustomerNetworkProbeNameList: {0}", string.Join(",", CustomerNetworkProbeNameList.ToArray()));
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("CustomerNetworkProbeNameList error {0}", e.Message);
                            }
                        }
                    }

                    // Presence of the file with a parseable line always sets UmbrellaMTU. Zero
                    // passes through unclamped as "no override", the same as the reset default.
                    // Nonzero values are clamped into 68..1500, so "40" gives 68, "9000" gives
                    // 1500 and "1400" stays 1400. An unparseable line leaves the previous value.
                    if (file == "umbrella_mtu.flag")
                    {
                        // Only the first line is parsed; every other line of the file is ignored.
                        StreamReader reader = null;
                        try
                        {
                            reader = File.OpenText(Path.Combine(folder, file));
                            uint size;
                            // An empty file makes ReadLine return null, and TryParse then fails,
                            // so the MTU keeps the reset value 0. TryParse also rejects "-5",
                            // while " 1400 " parses because surrounding whitespace is allowed.
                            if (UInt32.TryParse(reader.ReadLine(), out size))
                            {
                                if (size != 0)
                                {
                                    if (size < 68)
                                        // Check suggested by https://en.wikipedia.org/wiki/Maximum_transmission_unit#MTUs_for_common_media
                                        size = 68;

                                    if (size > 1500)
                                        // Umbrella DNS is not resilient to reassembling DNS requests/responses from fragments.
                                        // Hence limiting the MTU to 1500, so that code for iphlpapi does not break 
                                        size = 1500;
                                }
                                UmbrellaMTU = size;

                                if (logger != null)
                                {
                                    logger.LogInfo("UmbrellaMTU {0}", UmbrellaMTU);
                                }
                            }
                            reader.Close();
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("UmbrellaMTU error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "upgrade_track.flag")
                    {
                        try
                        {
                            using (var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                // The first line is trimmed and used as the track name. An empty
                                // file makes ReadLine return null, which throws here and is logged.
                                UpgradeTrackOverride = reader.ReadLine().Trim();
                                reader.Close();
                            }
                            if (logger != null)
                            {
                                logger.LogInfo("Upgrade Track Override: {0}", UpgradeTrackOverride);
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("Upgrade Track error {0}", e.Message);
                            }
                        }
                    }
                    // The file holds up to nine lines in this fixed order: max block size, its
                    // lower limit, its upper limit, intermezzo, its lower limit, its upper limit,
                    // CPU lower bound, CPU upper bound, and the reset-to-base boolean. A blank
                    // line keeps that slot's default and moves on, so the position of a line
                    // matters, not its content. Lower and upper limits are not checked against
                    // each other.
                    if (file == "tls_filter_block_override.flag")
                    {
                        try
                        {
                            using (
                                var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                // Each slot reads one line. ReadLine returns null after the last
                                // line, and IsNullOrEmpty then skips the slot, so a three-line
                                // file changes at most the first three values.
                                string line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    // Trimmed before parsing; for example, " 7000 " sets 7000,
                                    // while "abc" keeps 5000.
                                    line = line.Trim();
                                    Int32 i = 0;
                                    if (Int32.TryParse(line, out i))
                                    {
                                        IPLEMaximumFilterBlockProcessingSize = i;
                                    }
                                    // The clamp runs even when TryParse failed, but then the value
                                    // is still the non-negative default, so nothing changes.
                                    // Negative input such as "-10" becomes 0.
                                    if (IPLEMaximumFilterBlockProcessingSize < 0)
                                    {
                                        IPLEMaximumFilterBlockProcessingSize = 0;
                                    }
                                }
                                line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    Int32 i = 0;
                                    if (Int32.TryParse(line, out i))
                                    {
                                        IPLEMaximumFilterBlockProcessingSizeLowerLimit = i;
                                    }
                                    if (IPLEMaximumFilterBlockProcessingSizeLowerLimit < 0)
                                    {
                                        IPLEMaximumFilterBlockProcessingSizeLowerLimit = 0;
                                    }
                                }
                                line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    Int32 i = 0;
                                    if (Int32.TryParse(line, out i))
                                    {
                                        IPLEMaximumFilterBlockProcessingSizeUpperLimit = i;
                                    }
                                    if (IPLEMaximumFilterBlockProcessingSizeUpperLimit < 0)
                                    {
                                        IPLEMaximumFilterBlockProcessingSizeUpperLimit = 0;
                                    }
                                }
                                line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    Int32 i = 0;
                                    if (Int32.TryParse(line, out i))
                                    {
                                        IPLEFilterBlockIntermezzo = i;
                                    }
                                    if (IPLEFilterBlockIntermezzo < 0)
                                    {
                                        IPLEFilterBlockIntermezzo = 0;
                                    }
                                }
                                line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    Int32 i = 0;
                                    if (Int32.TryParse(line, out i))
                                    {
                                        IPLEFilterBlockIntermezzoLowerLimit = i;
                                    }
                                    if (IPLEFilterBlockIntermezzoLowerLimit < 0)
                                    {
                                        IPLEFilterBlockIntermezzoLowerLimit = 0;
                                    }
                                }
                                line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    Int32 i = 0;
                                    if (Int32.TryParse(line, out i))
                                    {
                                        IPLEFilterBlockIntermezzoUpperLimit = i;
                                    }
                                    if (IPLEFilterBlockIntermezzoUpperLimit < 0)
                                    {
                                        IPLEFilterBlockIntermezzoUpperLimit = 0;
                                    }
                                }
                                // The CPU lower bound comes before the upper bound in the file,
                                // even though the defaults list the upper bound first. Both are
                                // clamped to 0..100, so "150" becomes 100.
                                line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    Int32 i = 0;
                                    if (Int32.TryParse(line, out i))
                                    {
                                        IPLEFilterBlockCPUUsageLowerBound = i;
                                    }
                                    if (IPLEFilterBlockCPUUsageLowerBound < 0)
                                    {
                                        IPLEFilterBlockCPUUsageLowerBound = 0;
                                    }
                                    // The cap runs after the zero clamp; for example, "-5" ends at
                                    // 0 and "250" at 100.
                                    if (IPLEFilterBlockCPUUsageLowerBound > 100)
                                    {
                                        IPLEFilterBlockCPUUsageLowerBound = 100;
                                    }
                                }
                                line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    Int32 i = 0;
                                    if (Int32.TryParse(line, out i))
                                    {
                                        IPLEFilterBlockCPUUsageUpperBound = i;
                                    }
                                    if (IPLEFilterBlockCPUUsageUpperBound < 0)
                                    {
                                        IPLEFilterBlockCPUUsageUpperBound = 0;
                                    }
                                    if (IPLEFilterBlockCPUUsageUpperBound > 100)
                                    {
                                        IPLEFilterBlockCPUUsageUpperBound = 100;
                                    }
                                }
                                line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    bool b = true;
                                    // bool.TryParse accepts "true" or "false" in any letter case.
                                    // Anything else leaves the default true.
                                    if (bool.TryParse(line, out b))
                                    {
                                        IPLEResetToBaseBeforeEveryListApply = b;
                                    }
                                }
                            }

                            // All nine values are logged after a successful read, including those
                            // the file left at their defaults.
                            logger?.LogInfo("IPLEMaximumFilterBlockProcessingSize set to {0}", IPLEMaximumFilterBlockProcessingSize);
                            logger?.LogInfo("IPLEMaximumFilterBlockProcessingSizeLowerLimit set to {0}", IPLEMaximumFilterBlockProcessingSizeLowerLimit);
                            logger?.LogInfo("IPLEMaximumFilterBlockProcessingSizeUpperLimit set to {0}", IPLEMaximumFilterBlockProcessingSizeUpperLimit);
                            logger?.LogInfo("IPLEFilterBlockIntermezzo set to {0}", IPLEFilterBlockIntermezzo);
                            logger?.LogInfo("IPLEFilterBlockIntermezzoLowerLimit set to {0}", IPLEFilterBlockIntermezzoLowerLimit);
                            logger?.LogInfo("IPLEFilterBlockIntermezzoUpperLimit set to {0}", IPLEFilterBlockIntermezzoUpperLimit);
                            logger?.LogInfo("IPLEFilterBlockCPUUsageUpperBound set to {0}", IPLEFilterBlockCPUUsageUpperBound);
                            logger?.LogInfo("IPLEFilterBlockCPUUsageLowerBound set to {0}", IPLEFilterBlockCPUUsageLowerBound);
                            logger?.LogInfo("IPLEResetToBaseBeforeEveryListApply set to {0}", IPLEResetToBaseBeforeEveryListApply.ToString());
                        }
                        catch (Exception e)
                        {
                            // The exception is written to the console and rethrown. It leaves
                            // InnerRefresh, so later files in the loop are skipped, values already
                            // set remain, and the caller of Refresh or GetFlags receives it.
                            Console.WriteLine(e);
                            throw;
                        }
                    }
                    if (file == "fail_org_migrate_on_verify.flag")
                    {
                        try
                        {
                            using (
                                var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                // Only the first line is read; a non-numeric line keeps the reset
                                // value 0.
                                string line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    Int32 i = 0;
                                    if (Int32.TryParse(line, out i))
                                    {
                                        failOrgMigrateOnVerify = i;
                                    }
                                }
                            }
                            logger?.LogInfo("Fail org migrate on verify level set to {0}", failOrgMigrateOnVerify);
                        }
                        catch (Exception e)
                        {
                            // A read error is rethrown, as with the block-override file, and ends
                            // the pass.
                            Console.WriteLine(e);
                            throw;
                        }
                    }
                    if (file == "tls_maximum_level_override.flag")
                    {
                        try
                        {
                            using (
                                var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                // Only the first line counts; text that is not an int keeps 3072.
                                string line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    int i = 0;
                                    if (int.TryParse(line, out i))
                                    {
                                        TLSMaximumLevel = i;
                                    }
                                }
                            }
                            logger?.LogInfo("Maximum TLS level set to {0}", TLSMaximumLevel);
                        }
                        catch (Exception e)
                        {
                            // Also rethrown, which ends the pass.
                            Console.WriteLine(e);
                            throw;
                        }
                    }
                    if (file == "swg_org_config.flag")
                    {
                        try
                        {
                            using (var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                // The whole file is kept as one trimmed string, including inner
                                // line breaks.
                                SwgOrgConfig = reader.ReadToEnd().Trim();
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("failed to read {0}: {1}", file, e);
                            }
                        }
                    }
                    if (file == "swg_device_config.flag")
                    {
                        try
                        {
                            using (var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                // Same whole-file rule as the org config.
                                SwgDeviceConfig = reader.ReadToEnd().Trim();
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("failed to read {0}: {1}", file, e);
                            }
                        }
                    }
                    if (file == "swg_common_config.flag")
                    {
                        try
                        {
                            using (var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                SwgCommonConfig = reader.ReadToEnd().Trim();
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("failed to read {0}: {1}", file, e);
                            }
                        }
                    }
                    if (file == "sync_interval.flag")
                    {
                        try
                        {
                            using (
                                var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                // Only the first line is used. uint.TryParse rejects a value such
                                // as "-5", which leaves SyncInterval at the value it held before
                                // this file was read.
                                string line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    uint i = 0;
                                    if (uint.TryParse(line, out i))
                                    {
                                        SyncInterval = i;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A read error is rethrown and ends the pass.
                            Console.WriteLine(e);
                            throw;
                        }
                    }
                    if (file == "system_resolver_check.flag")
                    {
                        try
                        {
                            using (var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                // A missing or non-numeric first line throws inside the try, is
                                // logged, and keeps the value from the reset (default 5).
                                SystemResolverCheckOnFailureValue = int.Parse(reader.ReadLine().Trim());
                                reader.Close();
                            }
                            if (logger != null)
                            {
                                logger.LogInfo("System Resolver Check Override: {0}", SystemResolverCheckOnFailureValue);
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("System Resolver Check Override error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "dns_timeout_override.flag")
                    {
                        try
                        {
                            using (var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                // A parse failure is logged and leaves DnsTimeoutOverrideValue
                                // unchanged.
                                DnsTimeoutOverrideValue = int.Parse(reader.ReadLine().Trim());
                                reader.Close();
                            }
                            if (logger != null)
                            {
                                logger.LogInfo("DNS Timout Override: {0}", DnsTimeoutOverrideValue);
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("Dns Timeout Override error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "max_iplist_size.flag")
                    {
                        try
                        {
                            using (var reader = File.OpenText(folder + "\\" + file))
                            {
                                // The line is not trimmed before int.Parse, and a failure keeps
                                // the default 5000.
                                MaxIpListSize = int.Parse(reader.ReadLine());
                                if (logger != null)
                                {
                                    logger.LogInfo("MaxIpListSize: {0}", MaxIpListSize);
                                }
                                reader.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("MaxIpListSize error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "use_debug_resolver.flag")
                    {
                        try
                        {
                            // The file's contents are ignored; only its presence selects the fixed
                            // address.
                            UseDebugResolver = "203.0.113.1";
                            if (logger != null)
                            {
                                logger.LogInfo("UseDebugResolver: {0}", UseDebugResolver);
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("UseDebugResolver error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "use_testing_a_records_source_from_file.flag")
                    {
                        try
                        {
                            var reader = File.OpenText(folder + "\\" + file);
                            // A missing or blank first line falls back to the fixed host name, so
                            // the property is never null or empty once this file is present.
                            UseTestingARecordsSourceFromFile = reader.ReadLine();
                            reader.Close();
                            if (UseTestingARecordsSourceFromFile == null)
                                UseTestingARecordsSourceFromFile = "";
                            UseTestingARecordsSourceFromFile = UseTestingARecordsSourceFromFile.Trim();
                            // For example, a first line of "  " trims to empty and is replaced by
                            // the fixed host name, while " host.test " is stored as "host.test".
                            if (UseTestingARecordsSourceFromFile.Length < 1)
                                UseTestingARecordsSourceFromFile = "which.resolver.example";
                            if (logger != null)
                            {
                                logger.LogInfo("UseTestingARecordsSourceFromFile: {0}", UseTestingARecordsSourceFromFile);
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("UseDebugResolver error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "use_testing_aaaa_records_source_from_file.flag")
                    {
                        try
                        {
                            var reader = File.OpenText(folder + "\\" + file);
                            // The same fallback as the A-record file: an empty first line yields
                            // the fixed host name.
                            UseTestingAAAARecordsSourceFromFile = reader.ReadLine();
                            reader.Close();
                            if (UseTestingAAAARecordsSourceFromFile == null)
                                UseTestingAAAARecordsSourceFromFile = "";
                            UseTestingAAAARecordsSourceFromFile = UseTestingAAAARecordsSourceFromFile.Trim();
                            if (UseTestingAAAARecordsSourceFromFile.Length < 1)
                                UseTestingAAAARecordsSourceFromFile = "which.resolver.example";
                            if (logger != null)
                            {
                                logger.LogInfo("UseTestingAAAARecordsSourceFromFile: {0}", UseTestingAAAARecordsSourceFromFile);
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("UseDebugResolver error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "use_dogfood_resolver.flag")
                    {
                        try
                        {
                            // The file's contents are ignored; only its presence selects the fixed
                            // address.
                            UseDogfoodResolver = "203.0.113.2";
                            if (logger != null)
                            {
                                logger.LogInfo("UseDogfoodResolver: {0}", UseDogfoodResolver);
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("UseDogfoodResolver error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "tunnel_probe_address.flag")
                    {
                        try
                        {
                            System.Net.IPAddress address;
                            // The whole file is read and trimmed. A second line or other extra
                            // text makes the parse fail, and the property stays at its reset null.
                            if (System.Net.IPAddress.TryParse(File.ReadAllText(Path.Combine(folder, file)).Trim(), out address))
                            {
                                // Stored in IPAddress's own text form; for example, "2001:DB8::1"
                                // becomes "2001:db8::1".
                                TunnelProbeAddress = address.ToString();
                            }
                            if (logger != null)
                            {
                                logger.LogInfo("TunnelProbeAddress: {0}", TunnelProbeAddress);
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("TunnelProbeAddress error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "azure_metadata_address.flag")
                    {
                        try
                        {
                            System.Net.IPAddress address;
                            // Same whole-file parse and text form as the tunnel probe address.
                            if (System.Net.IPAddress.TryParse(File.ReadAllText(Path.Combine(folder, file)).Trim(), out address))
                            {
                                AzureMetadataAddress = address.ToString();
                            }
                            if (logger != null)
                            {
                                logger.LogInfo("AzureMetadataAddress: {0}", AzureMetadataAddress);
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("AzureMetadataAddress error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "resolver_candidates.flag")
                    {
                        try
                        {
                            // Each non-blank line, trimmed, is one address; lines that are not IP
                            // addresses are skipped.
                            ResolverCandidates = new List<string>();
                            // The list is created before this loop, so a file with no valid
                            // address lines gives an empty list instead of null.
                            foreach (var line in File.ReadAllLines(Path.Combine(folder, file)))
                            {
                                System.Net.IPAddress address;
                                if (System.Net.IPAddress.TryParse(line.Trim(), out address))
                                {
                                    ResolverCandidates.Add(address.ToString());
                                }
                            }
                            if (logger != null)
                            {
                                logger.LogInfo("ResolverCandidates: {0}", string.Join(", ", ResolverCandidates.ToArray()));
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("ResolverCandidates error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "dns_battle_params.flag")
                    {
                        try
                        {
                            var lines = File.ReadAllLines((Path.Combine(folder, file)));
                            if (lines.Length > 0)
                            {
                                // Only the first line is used. A line such as "5,30,1" splits into
                                // three parts, so both values stay 0 and the range check below
                                // rejects it.
                                var split = lines[0].Split(',');
                                var numReversions = 0;
                                var period = 0;
                                if (split.Length == 2)
                                {
                                    // A part that is not an int makes TryParse write 0. For
                                    // example, "5,x" gives a period of 0, which fails the check.
                                    int.TryParse(split[0].Trim(), out numReversions);
                                    int.TryParse(split[1].Trim(), out period);
                                }
                                // Both bounds are inclusive: 2 to 20 reversions and 10 to 120
                                // seconds. A line without exactly one comma leaves both values at
                                // 0, so it fails here. For example, "5,30" is accepted, while
                                // "1,30" and "5,300" leave DnsBattleParams null.
                                if ((numReversions >= 2) && (period >= 10) && (period <= 120) && (numReversions <= 20))
                                {
                                    DnsBattleParams = new[] {numReversions, period};
                                }
                                else if (logger != null)
                                {
                                    // This hint is logged only when a logger is present. Without
                                    // one, a rejected line leaves DnsBattleParams null with no
                                    // message.
                                    logger.LogInfo("format for {0} content is text, single line, with two integer values separated by comma:\n    <number of reversions>,<period in seconds>\n    where number of reversions is between 2 and 20, and period, in seconds, is between 10 and 120", file);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("LogLevel error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "loglevel.flag")
                    {
                        try
                        {
                            var lines = File.ReadAllLines((Path.Combine(folder, file)));
                            if (lines.Length > 0)
                            {
                                // Only the trimmed first line is used; which text maps to which
                                // LogType is decided by Logging.GetLogTypeFromString.
                                var LogLevelString = lines[0].Trim();
                                var logLevelChosen = Logging.GetLogTypeFromString(LogLevelString);
                                // A level that maps to OFF is ignored, so this file can raise or
                                // lower logging but never switch it off. LogLevelIsOverridden
                                // turns true only together with a real level.
                                if (logLevelChosen != LogType.OFF)
                                {
                                    LogLevelIsOverridden = true;
                                    LogLevelOverride = logLevelChosen;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("LogLevel error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "dcp_loglevel.flag")
                    {
                        try
                        {
                            var lines = File.ReadAllLines((Path.Combine(folder, file)));
                            if (lines.Length > 0)
                            {
                                // The level comes from the trimmed first line, by the same rule as
                                // loglevel.flag.
                                var LogLevelString = lines[0].Trim();
                                var logLevelChosen = Logging.GetLogTypeFromString(LogLevelString);
                                if (logLevelChosen != LogType.OFF)
                                {
                                    DCP_LogLevelIsOverridden = true;
                                    DCP_LogLevelOverride = logLevelChosen;
                                }
                                // Deep logging needs a second line equal to "deep" after trimming.
                                // It is case-sensitive, and it is read even when the first line
                                // mapped to OFF.
                                if (lines.Length > 1)
                                {
                                    if (lines[1].Trim() == "deep")
                                    {
                                        DCP_DeepLoggingOverride = true;
                                    }
                                    }
                                }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("DCPLogLevel error {0}", e.Message);
                            }
                        }
                    }
                    // An empty file skips the block and leaves -1. A line such as "12abc" makes
                    // Convert.ToInt32 throw, which is caught and logged, and also leaves -1.
                    if (file == "recovery_options.flag")
                    {
                        try
                        {
                            var lines = File.ReadAllLines((Path.Combine(folder, file)));
                            if (lines.Length > 0)
                            {
                                // Only the first line is used; later lines are ignored.
                                string stringRep = lines[0];
                                var radix = 10;
                                // The "0x" and "0b" tests must come before the plain "0" test
                                // because both prefixes also start with "0". For example, "0x1F"
                                // is 31, "0b101" is 5, "017" is octal 15 and "17" is decimal 17.
                                // The line is not trimmed, so a leading space falls through to
                                // base 10 and fails there.
                                if (stringRep.StartsWith("0x"))
                                {
                                    radix = 16;
                                    stringRep = stringRep.Substring(2);
                                }
                                else if (stringRep.StartsWith("0b"))
                                {
                                    radix = 2;
                                    stringRep = stringRep.Substring(2);
                                }
                                else if (stringRep.StartsWith("0") && stringRep.Length > 1)
                                {
                                    radix = 8;
                                    stringRep = stringRep.Substring(1);
                                }
                                // With base 16, 8 or 2, Convert.ToInt32 reads the digits as a
                                // 32-bit two's-complement pattern, so "0xFFFFFFFF" gives -1. Any
                                // parse failure is logged and RecoveryOptions stays at -1.
                                RecoveryOptions = Convert.ToInt32(stringRep,radix);
                                if (logger != null)
                                {
                                    logger.LogInfo("RecoveryOptions: {0}", RecoveryOptions);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("RecoveryOptions error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "iple_hard_limit.flag")
                    {
                        try
                        {
                            // Only the first line is read. Int32.TryParse allows surrounding
                            // whitespace and a sign, so " -3 " stores -3.
                            using (var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                int value;
                                // Any int is accepted, including zero and negatives. An
                                // unparseable line keeps the reset value -1.
                                if (Int32.TryParse(reader.ReadLine(), out value))
                                {
                                    IPLEHardLimit = value;
                                    if (logger != null)
                                    {
                                        logger.LogInfo("IPLEHardLimit {0}", IPLEHardLimit);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("{0} error: {1}", file, e.Message);
                            }
                        }
                    }
                    if (file == "sync_interval_minutes.flag")
                    {
                        try
                        {
                            using (
                                var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                uint syncIntervalValue;
                                // Parsing allows surrounding whitespace. A failure keeps the
                                // override at the reset value 0.
                                if (UInt32.TryParse(reader.ReadLine(), out syncIntervalValue))
                                {
                                    SyncIntervalMinutesOverride = syncIntervalValue;
                                    if (logger != null)
                                    {
                                        logger.LogInfo("SyncIntervalMinutesOverride {0}", SyncIntervalMinutesOverride);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("{0} error: {1}", file, e.Message);
                            }
                        }
                    }
                    if (file == "download_interval_minutes.flag")
                    {
                        try
                        {
                            using (
                                var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                uint downloadIntervalValue;
                                // Only the first line is read. Text such as "-5" or "abc" fails
                                // the parse, and the override stays 0.
                                if (UInt32.TryParse(reader.ReadLine(), out downloadIntervalValue))
                                {
                                    // The value is unsigned, so this branch fires only for 0. Zero
                                    // leaves the override at 0, the same as the reset default.
                                    if (downloadIntervalValue <= 0)
                                    {
                                        downloadIntervalValue = 0;
                                    }
                                    else if (downloadIntervalValue < 1)
                                    {
                                        downloadIntervalValue = 1; // protect the server from being queried more than once per minute
                                    }
                                    // The uint widens to double without loss; for example, "15"
                                    // gives 15.0.
                                    UpgradeDownloadIntervalInMinutesOverride = downloadIntervalValue;
                                    if (logger != null)
                                    {
                                        logger.LogInfo("UpgradeDownloadIntervalInMinutesOverride {0}", UpgradeDownloadIntervalInMinutesOverride);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("{0} error: {1}", file, e.Message);
                            }
                        }
                    }
                    if (file == "dns_protection_ignore_interface_list.flag")
                    {
                        try
                        {
                            // Lines are added to the set created fresh at the start of this pass,
                            // so names from a deleted file do not linger.
                            var reader = File.OpenText(Path.Combine(folder, file));

                            // Reads to the end of the stream and adds each line verbatim,
                            // untrimmed, including blank lines. The HashSet drops repeats, so a
                            // repeated name is stored once.
                            while (reader.Peek() > 0)
                            {
                                var interfaceToAdd = reader.ReadLine();
                                DNSProtectionIgnoreInterfaceList.Add(interfaceToAdd);
                                if (logger != null)
                                {
                                    logger.LogInfo("DNSProtectionIgnoreInterfaceList interface added to list {0}", interfaceToAdd);
                                }
                            }
                            reader.Close();
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("DNSProtectionIgnoreInterfaceList error {0}", e.Message);
                            }
                        }
                    }
                    if (file == "dns_protection_ignore_interface_desc_list.flag")
                    {
                        try
                        {
                            var reader = File.OpenText(Path.Combine(folder, file));

                            // The same reading rules as the interface-name list, applied to
                            // descriptions.
                            while (reader.Peek() > 0)
                            {
                                var DescriptionToAdd = reader.ReadLine();
                                DNSProtectionIgnoreInterfaceListByDescription.Add(DescriptionToAdd);
                                if (logger != null)
                                {
                                    logger.LogInfo("DNSProtectionIgnoreInterfaceListByDescription interface added to list {0}", DescriptionToAdd);
                                }
                            }
                            reader.Close();
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("DNSProtectionIgnoreInterfaceListByDescription error {0}", e.Message);
                            }
                        }
                    }

                    if (file == "dnssuffixlistcheckinterval.flag")
                    {
                        try
                        {
                            using (
                                var reader = File.OpenText(Path.Combine(folder, file)))
                            {
                                // Only the first line is read, and a blank first line skips both
                                // the parse and the log line.
                                string line = reader.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    line = line.Trim();
                                    int iVal = 0;
                                    // An unparseable line leaves the interval unchanged, but the
                                    // current value is still logged.
                                    if (Int32.TryParse(line, out iVal))
                                    {
                                        DnsSuffixListCheckInterval = iVal;
                                    }

                                    if (logger != null)
                                    {
                                        logger.LogInfo("DnsSuffixListCheckInterval {0}", DnsSuffixListCheckInterval);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("failed to read {0}: {1}", file, e);
                            }
                        }
                    }

                    if (file == "force_probe_type.flag")
                    {
                        try
                        {
                            string[] lines =
                                File.ReadAllLines(Path.Combine(folder, file)
                                );
                            // An empty file leaves ForceProbeType at its reset value, Unknown.
                            if (lines.Length > 0)
                            {
                                // Matching is case-insensitive but not trimmed. Only exactly "A"
                                // or "TXT" selects a type; any other first line resets
                                // ForceProbeType to Unknown.
                                String probeTypeFlag = lines[0].ToUpper();
                                ForceProbeType = probeTypesForForcedProbeFlag.Unknown;
                                if (probeTypeFlag.CompareTo("A") == 0)
                                {
                                    ForceProbeType = probeTypesForForcedProbeFlag.A;
                                }
                                if (probeTypeFlag.CompareTo("TXT") == 0)
                                {
                                    ForceProbeType = probeTypesForForcedProbeFlag.Txt;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("ForceProbeType error {0}", e.Message);
                            }
                        }
                    }

                    if (file == "force_vetted_probe_method.flag")
                    {
                        // vettedMethodsSet records that a method was already chosen during this
                        // pass. The method file and the zero or negative interval file both write
                        // vettedProbeMethodFlag, so whichever file the loop reaches last wins.
                        if ((vettedMethodsSet) && (logger != null))
                        {
                            logger.LogWarn("vettedProbeMethodFlag already set - prefer setting timeout using vetted_probe_time_between_probes.flag and method using force_probe_method.flag");
                        }
                        // Set before the file is read, so even an unreadable method file counts as
                        // a choice when the interval file later checks it.
                        vettedMethodsSet = true;
                        try
                        {
                            string[] lines =
                                File.ReadAllLines(Path.Combine(folder, file)
                                );
                            // An empty method file picks nothing but still counts as set.
                            if (lines.Length > 0)
                            {
                                // The first line is upper-cased and compared with the upper-cased
                                // enum names, so "Full", "FULL" and "full" all match. Surrounding
                                // spaces are not trimmed and make the line match nothing, which
                                // leaves the current method.
                                String probeMethodFlag = lines[0].ToUpper();
                                if (probeMethodFlag.CompareTo(VettedProbeMethod.full.ToString().ToUpper()) == 0)
                                {
                                    vettedProbeMethodFlag = VettedProbeMethod.full;
                                }
                                if (probeMethodFlag.CompareTo(VettedProbeMethod.vetted.ToString().ToUpper()) == 0)
                                {
                                    vettedProbeMethodFlag = VettedProbeMethod.vetted;
                                }
                                // The three tests are separate ifs, and the enum names differ, so
                                // at most one matches. For example, "Vetted" upper-cases to
                                // "VETTED" and selects vetted, while "UNVETTED" selects unvetted.
                                if (probeMethodFlag.CompareTo(VettedProbeMethod.unvetted.ToString().ToUpper()) == 0)
                                {
                                    vettedProbeMethodFlag = VettedProbeMethod.unvetted;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("ForceProbeType error {0}", e.Message);
                            }
                        }
                    }

                    // Example: the method file says "unvetted" and this file says "0". If the
                    // method file is handled first, the method ends as full; if this file is
                    // first, it ends as unvetted. A warning is logged in both orders, and the
                    // folder listing decides which comes first.
                    if (file == "vetted_probe_time_between_probes.flag")
                    {
                        try
                        {
                            // Only the first line is read. int.TryParse accepts surrounding
                            // whitespace and a sign, so " -1 " parses as -1. A positive value such
                            // as "30" sets the interval without touching the method.
                            var reader = File.OpenText(Path.Combine(folder, file));
                            int timeBetweenProbes = 0;
                            // An unparseable line leaves the interval at its previous value
                            // (default 60) and not overridden. The zero and negative checks below
                            // still run against that value.
                            if (int.TryParse(reader.ReadLine(), out timeBetweenProbes))
                            {
                                // The interval and its overridden flag are set together, so
                                // Overridden is true only alongside a value taken from the file.
                                VettedProbeTimeBetweenProbes = timeBetweenProbes;
                                VettedProbeTimeBetweenProbesOverridden = true;
                                if (logger != null)
                                {
                                    logger.LogInfo("VettedProbeTimeBetweenProbes {0}", VettedProbeTimeBetweenProbes);
                                }
                            }
                            reader.Close();
                            // A zero interval switches the method to full and a negative one to
                            // vetted. This overrides any method chosen earlier in the loop by
                            // force_vetted_probe_method.flag, and the warning fires when that
                            // happened. For example, "-1" gives an interval of -1 and the vetted
                            // method.
                            if (VettedProbeTimeBetweenProbes == 0)
                            {
                                if ((vettedMethodsSet) && (logger != null))
                                {
                                    logger.LogWarn("vettedProbeMethodFlag already set - prefer setting timeout using vetted_probe_time_between_probes.flag and method using force_probe_method.flag");
                                }
                                vettedMethodsSet = true;
                                vettedProbeMethodFlag = VettedProbeMethod.full;
                            }
                            // The zero and negative checks cannot both pass, so at most one of
                            // them changes the method.
                            if (VettedProbeTimeBetweenProbes < 0)
                            {
                                if ((vettedMethodsSet) && (logger != null))
                                {
                                    logger.LogWarn("vettedProbeMethodFlag already set - prefer setting timeout using vetted_probe_time_between_probes.flag and method using force_probe_method.flag");
                                }
                                vettedMethodsSet = true;
                                vettedProbeMethodFlag = VettedProbeMethod.vetted;
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.LogInfo("VettedProbeTimeBetweenProbes error {0}", e.Message);
                            }
                        }
                    }

                    if (file == "restart_after_min.flag")
                    {
                        // Read outside any try, so an unreadable file throws out of InnerRefresh,
                        // as with the two driver-list files.
                        string[] lines = File.ReadAllLines(Path.Combine(folder, file));
                        if (lines.Length > 0)
                        {
                            var configFromFlagFileContent = lines[0].Trim();
                            // Only a positive whole number of minutes is taken. Zero, a negative
                            // value or text keeps RestartAfterMin at -1. For example, "30" sets 30
                            // and "0" leaves -1.
                            int newInterval = 0;
                            // The && stops at a failed parse, so the > 0 test only sees a number
                            // taken from the file.
                            if (int.TryParse(configFromFlagFileContent, out newInterval) && (newInterval > 0))
                            {
                                RestartAfterMin = newInterval;
                                if (logger != null)
                                {
                                    logger.LogInfo("flag file override: service will restart after {0} minutes...", newInterval);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Null unless dns_battle_params.flag holds a valid pair. When set, it is {number of
        /// reversions, period in seconds}.
        /// </summary>
        public int[] DnsBattleParams { get; set; }
        /// <summary>
        /// Reset to 0 each refresh and set from sync_interval_minutes.flag. Like DnsBattleParams,
        /// it has a public setter, so code outside the class can change it; the next refresh resets
        /// it either way.
        /// </summary>
        public uint SyncIntervalMinutesOverride { get; set; }

        /// <summary>
        /// Re-reads the folder and registry into this same instance, so everyone holding the shared
        /// instance sees the new values.
        /// </summary>
        public void Refresh(ILogging logger)
        {
            // Runs the same locked pass as the constructor on this instance. If a branch throws,
            // the exception reaches the caller, and the instance keeps the defaults plus settings
            // from files handled before the failure.
            InnerRefresh(logger);
        }

        /// <summary>
        /// The logger is used only by the first call, which builds the instance. Later calls return
        /// the same object and ignore their logger; use Refresh to reload.
        /// </summary>
        public static Flags GetFlags(ILogging logger)
        {
            // The check and the construction both run under s_lock, so concurrent first callers
            // build only one instance. They wait while that first load reads the files and the
            // registry.
            lock (s_lock)
            {
                if (s_flags == null)
                {
                    // If the load throws, s_flags is not assigned and the exception leaves
                    // GetFlags, so the next call starts a new load.
                    s_flags = new Flags(logger);
                }
                return s_flags;
            }
        }
    }
}
