namespace Core
{
    public class DiagnosticsRunner
    {
        public DiagnosticsRunner(ILogging logger, string workingDirectory, AssetSync assetSync, OrgInfoData orgInfo, ConfigData config)
        {
        }

        public void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile, out OrgInfoData toOrgMigration)
        {
            toOrgMigration = null;
        }
    }
}
