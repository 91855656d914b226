/*
 * Describes the JSON reply to a sync request: upgrade instructions, sync and download intervals,
 * host names, DNS and IP filtering switches, diagnostic and probe options, key seeds, swg
 * settings, and nested beacon, telemetry and organization objects. It is filled by data-contract
 * deserialization, which does not run a constructor. The OnDeserializing hook is therefore where
 * defaults are set for members that a reply leaves out.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Core
{
    [DataContract]
    public class SyncResponseData: dataValidityBlob
    {
        [DataMember(Name = "upgradeWhenReady")]
        public bool UpgradeWhenReady { get; set; }

        [DataMember(Name = "manifestUrl")]
        public string ManifestUrl { get; set; }

        [DataMember(Name = "downloadPath")]
        public string DownloadPath { get; set; }

        [DataMember(Name = "downloadInterval")]
        public double DownloadInterval { get; set; }

        [DataMember(Name = "syncInterval")]
        public double SyncInterval { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "supportEmail")]
        public string SupportEmail { get; set; }

        /// <summary>
        /// Whitelist and Allowlist are read from separate JSON members, and each stays null when
        /// its member is absent.
        /// </summary>
        [DataMember(Name = "whitelist")]
        public List<string> Whitelist { get; set; }

        [DataMember(Name = "allowlist")]
        public List<string> Allowlist { get; set; }

        [DataMember(Name = "networkDisable")]
        public bool NetworkDisable { get; set; }

        [DataMember(Name = "statLogging")]
        public string StatLogging { get; set; }

        [DataMember(Name = "bundleId")]
        public string BundleId { get; set; }

        [DataMember(Name = "ipSyncHost")]
        public string IpSyncHost { get; set; }

        /// <summary>
        /// Several properties are bound to JSON names that differ from the property name, such as
        /// ApiSyncHost to "syncHost", DisableOnACVpn to "disableWithACVpnFullTunnel" and
        /// UninstallKeyHash to "uninstallKeySeed". The DataMember name, not the property name, is
        /// what must match the field in the reply.
        /// </summary>
        [DataMember(Name = "syncHost")]
        public string ApiSyncHost { get; set; }

        [DataMember(Name = "enableDns6")]
        public bool EnabledDns6 { get; set; }

        [DataMember(Name = "enableDns4")]
        public bool EnabledDns4 { get; set; }

        [DataMember(Name = "ipFilteringEnabled")]
        public bool IpFilteringEnabled { get; set; }

        [DataMember(Name = "ipKillSwitch")]
        public int IpKillSwitch { get; set; }

        [DataMember(Name = "beaconConfig")]
        public BeaconConfig BeaconConfig { get; set; }

        [DataMember(Name = "runDiagnostic")]
        public bool RunDiagnostic { get; set; }

        [DataMember(Name = "runDiagnosticDomain")]
        public string RunDiagnosticDomain { get; set; }

        [DataMember(Name = "logLevel")]
        public string LogLevel { get; set; }

        [DataMember(Name = "telemetryConfig")]
        public TelemetryConfig TelemetryConfig { get; set; }

        [DataMember(Name="customerNetworkProbeName")]
        public string CustomerNetworkProbeName { get; set; }

        [DataMember(Name="customerNetworkProbeNoRecurse")]
        public bool CustomerNetworkProbeNoRecurse { get; set; }

        [DataMember(Name = "respectCalranexTND")]
        public bool RespectCalranexTnd { get; set; }

        [DataMember(Name="disableWithACVpnFullTunnel")]
        public bool DisableOnACVpn { get; set; }

        [DataMember(Name = "enableIdentity")]
        public bool EnableIdentity { get; set; }

        [DataMember(Name = "orgInfo")]
        public OrgInfoData OrgInfo { get; set; }

        [DataMember(Name = "dnsTimeoutOverrideSeconds")]
        public int DnsTimeoutOverrideSeconds { get; set; }

        [DataMember(Name = "useLegacyBindingOrder")]
        public bool UseLegacyBindingOrder { get; set; }

        [DataMember(Name = "ercRecoveryOptions")]
        public uint ErcRecoveryOptions { get; set; }

        [DataMember(Name = "uninstallKeySeed")]
        public string UninstallKeyHash { get; set; }

        [DataMember(Name = "stopKeySeed")]
        public string StopKeyHash { get; set; }

        [DataMember(Name = "ignoreVA")]
        public bool IgnoreVA { get; set; }

        [DataMember(Name = "swgDeviceConfig")]
        public string SwgDeviceConfig { get; set; }
        [DataMember(Name = "swgOrgConfig")]
        public string SwgOrgConfig { get; set; }
        [DataMember(Name = "swgCommonConfig")]
        public string SwgCommonConfig { get; set; }
        [DataMember(Name = "swgIsLicensed")]
        public bool SwgIsLicensed { get; set; }

        [DataMember(Name = "forceProbeType")]
        public string ForceProbeType { get; set; }

        [DataMember(Name = "quickProtection")]
        public bool QuickProtection { get; set; }

        [DataMember(Name = "vettedProbeDisable")]
        public bool VettedProbeDisable { get; set; }

        /// <summary>
        /// EmitDefaultValue = false only affects writing: when this object is serialized, a value
        /// of 0 is left out of the output.
        /// </summary>
        [DataMember(Name = "vettedProbeTimeBetweenProbes", EmitDefaultValue = false)]
        public int VettedProbeTimeBetweenProbes { get; set; }

        /// <summary>
        /// Runs before any member is read, so a reply without "enableDns4", "enableDns6" or
        /// "vettedProbeTimeBetweenProbes" keeps the values set here, while a reply that includes
        /// them overwrites them.
        /// </summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext context)
        { 
            // Other bools absent from a reply stay false and strings stay null, because no
            // constructor initialised them.
            EnabledDns4 = true; 
            EnabledDns6 = true; 
            VettedProbeTimeBetweenProbes = Flags.DefaultVettedProbeTimeBetweenProbes;
        }
    }
}
