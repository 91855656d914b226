/*
 * Declares the callbacks through which the plug-in reports to its host: DNS and IP protection
 * state per address family, the effective user, policy and profile, upgrade details and SWG
 * configuration, with the host returning results for DNS redirection and SWG changes.
 */
using System.Net.Sockets;

namespace Core
{
    /// <summary>
    /// What the VPN client hosting the plug-in is told, handed to AnyConnectAPI.Init.
    /// ChangeDnsRedirection returns 0 when the client applied the change, any other value is its
    /// error code.
    /// </summary>
    public interface IAnyConnectAPICallback
    {
        int ChangeDnsRedirection(AddressFamily af, bool redirect, string[] allowlist, uint[] ignorePids, string[] resolvers);

        /// <summary>
        /// The state is given per address family, so IPv4 and IPv6 are reported apart.
        /// </summary>
        void DnsProtectionStateChanged(AddressFamily af, AnyConnectDnsProtectionState state);

        void EffectiveUserChanged(string username);

        void IpProtectionStateChanged(AddressFamily af, AnyConnectIpProtectionState state);

        void IpProtectionConnectionFailed(AddressFamily af, bool failed);

        void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile, out OrgInfoData toOrgMigration);

        void UpgradeDetailsChanged(string manifestUrl, string downloadPath, bool upgradeWhenReady, uint interval);

        /// <summary>
        /// The run state, transition, error and messaging result are passed by ref, so the host
        /// sees the caller's current values and may overwrite them.
        /// </summary>
        AnyConnectAPI.ErcError SwgConfigChanged(string orgId, string deviceId, string userGuid, string userUpn, string userSam,
                                                string commonConfig, string orgConfig, string deviceConfig, bool fromAnyConnectNetwork,
                                                bool ipv4Disabled, DnsBackoffReason ipv4Reason, bool ipv6Disabled, DnsBackoffReason ipv6Reason,
                                                ref SwgRunState rs, ref SwgRunStateTransition rst, ref SwgRunStateError rse, ref int messagingResult);
    }
}
