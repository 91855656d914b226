/*
 * Stages and completes moving a client from one organization to another by handling OrgInfo.json
 * and side files in the working directory. ApplyRegistrationDetails must run first. It stores the
 * current org info and config, and it subscribes ApplyPolicyAndProfile to the sync's policy event.
 * When a policy names a different organization, that handler writes the desired org info to a
 * staged file and leaves OrgInfo.json alone. UnmarkMigrationOrgInfoNew later swaps the staged file
 * in on success or sets it aside on failure. A leftover ".from" marker means an older form of
 * migration, which the handler rolls back through UnmarkMigrationOrgInfoOld and
 * RestartWithMessage. The static readers use paths held in static fields that the constructor
 * sets, so those paths belong to the last instance built.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Core
{
    public class OrgMigrator
    {
        /// <summary>
        /// The asset sync whose NewPolicyOrProfileEvent currently has ApplyPolicyAndProfile
        /// attached; it is null until ApplyRegistrationDetails succeeds.
        /// </summary>
        AssetSync _sync;

        private readonly ILogging _logger;
        private readonly string _workingDirectory;
        private readonly string _orgInfoPath;
        private readonly IServiceRestarter _restarter;

        /// <summary>
        /// Current org info and config from ApplyRegistrationDetails. ApplyPolicyAndProfile
        /// compares a policy's org against _orgInfo's OrganizationId and logs _config.DeviceId when
        /// staging fails.
        /// </summary>
        private OrgInfoData _orgInfo;
        private ConfigData _config;

        /// <summary>
        /// Static so that GetFromOrgInfo and GetToOrgInfo can read them without an instance. They
        /// stay null until a constructor runs, and File.Exists returns false for null, so before
        /// that both readers return null.
        /// </summary>
        private static string _oldFromOrgInfoFile;
        private static string _oldOrgInfoFile;
        private static string _toOrgInfoFile;

        public OrgMigrator(ILogging logger, string workingDirectory, IServiceRestarter restarter)
        {
            logger.LogDebug("OrgMigrator Entered");
            // Every later message from this instance goes through the wrapper and carries the
            // prefix; the constructor's own entry and exit lines use the raw logger.
            _logger = new LogWrapper(logger, "Org Migrator: " );
            _workingDirectory = workingDirectory;
            _orgInfoPath = Path.Combine(_workingDirectory, "OrgInfo.json");
            _restarter = restarter;
            // The ".from" marker sits next to OrgInfo.json and holds the pre-migration org info of
            // an old-form migration. GetFromOrgInfo reads it, and UnmarkMigrationOrgInfoOld
            // restores it or archives it.
            _oldFromOrgInfoFile = _orgInfoPath + ".from";
            _oldOrgInfoFile = _orgInfoPath + ".old";

            _orgInfo = null;
            _config = null;
            _sync = null;

            // The staged destination org info. ToOrgInfoFileExists and GetToOrgInfo treat its
            // presence as a pending new-form migration.
            _toOrgInfoFile = Path.Combine(_workingDirectory, "org_migration_to_orginfo.json");

            logger.LogDebug("OrgMigrator Exited");
        }

        public void ApplyRegistrationDetails(AssetSync assetSync, OrgInfoData orgInfo, ConfigData config)
        {
            _logger.LogDebug("ApplyRegistrationDetails Entered");
            // Null input leaves any earlier registration in place, including an existing event
            // subscription.
            if ( assetSync == null || orgInfo == null || config == null )
            {
                _logger.LogError("ApplyRegistrationDetails: null asset sync, orgInfo or config; org migration is not supported");
                return;
            }
            else
            {
                this._orgInfo = orgInfo;
                this._config = config;

                // Detaching from the previous sync first keeps the handler attached to one source
                // only. Calling this twice with the same sync still leaves a single subscription.
                if (_sync != null )
                {
                    _sync.NewPolicyOrProfileEvent -= ApplyPolicyAndProfile;
                }
                this._sync = assetSync;
                _sync.NewPolicyOrProfileEvent += ApplyPolicyAndProfile;
            }

            _logger.LogDebug("ApplyRegistrationDetails Exited");
        }

        public bool ToOrgInfoFileExists()
        {
            _logger.LogDebug("ApplyRegistrationDetails Entered");
            bool returnValue = false;
            // True only when the staged file exists and deserializes; a corrupt staged file reads
            // as absent.
            if (OrgMigrator.GetToOrgInfo(_logger) != null)
            {
                returnValue = true;
            }
            _logger.LogDebug("ApplyRegistrationDetails Returned {0}", returnValue.ToString());
            return returnValue;
        }

        public static OrgInfoData GetFromOrgInfo(ILogging logger)
        {
            logger.LogVerbose("GetFromOrgInfo Entered");
            OrgInfoData returnValue = null;
            // A missing file and a file that fails to deserialize both give null; the exception is
            // only logged.
            if (File.Exists(_oldFromOrgInfoFile))
            {
                try
                {
                    returnValue = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(_oldFromOrgInfoFile));
                }
                catch( Exception e )
                {
                    logger.LogWarn("GetFromOrgInfo: Exception while attempting to deserialize {0}: {1}", _oldFromOrgInfoFile, e);
                }
            }
            string returnValueString = "NULL";
            if (returnValue != null)
            {
                // The result is serialized only so it can be shown in the verbose log.
                returnValueString = (new JavaScriptSerializer()).Serialize(returnValue);
            }
            logger.LogVerbose("GetFromOrgInfo Returned {0}", returnValueString);
            return returnValue;
        }

        public static OrgInfoData GetToOrgInfo(ILogging logger)
        {
            logger.LogVerbose("GetToOrgInfo Entered");
            OrgInfoData returnValue = null;
            // Same pattern as GetFromOrgInfo, applied to the staged destination file.
            if (File.Exists(_toOrgInfoFile))
            {
                try
                {
                    returnValue = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(_toOrgInfoFile));
                }
                catch (Exception e)
                {
                    logger.LogWarn("GetToOrgInfo: Exception while attempting to deserialize {0}: {1}", _toOrgInfoFile, e);
                }
            }
            string returnValueString = "NULL";
            if (returnValue != null)
            {
                returnValueString = (new JavaScriptSerializer()).Serialize(returnValue);
            }
            logger.LogVerbose("GetToOrgInfo Returned {0}", returnValueString);
            return returnValue;
        }

        public bool UnmarkMigrationOrgInfoOld(bool worked)
        {
            _logger.LogDebug("UnmarkMigrationOrgInfoOld Entered with {0}", worked.ToString());
            bool returnValue = true;
            try
            {
                // On success the ".from" marker is renamed into a timestamped archive, so
                // GetFromOrgInfo no longer finds it. OrgInfo.json is left as it is.
                if (worked)
                {
                    // The timestamp uses a one- or two-digit day and a double dash before the
                    // time, which gives names that are unique to the second.
                    string workedOrgInfoFile = string.Format("org_migration_to_orginfo_old_worked_{0}.json", DateTime.Now.ToString("yyyy-MM-d--HH-mm-ss"));
                    string workedOrgInfoPath = Path.Combine(_workingDirectory, workedOrgInfoFile);
                    if (File.Exists(_oldFromOrgInfoFile))
                    {
                        try
                        {
                            File.Move(_oldFromOrgInfoFile, workedOrgInfoPath);
                        }
                        catch( Exception e )
                        {
                            _logger.LogWarn("UnmarkMigrationOrgInfoOld: Exception while moving successful migrated-from orginfo {0} to {1}: {2}", _oldFromOrgInfoFile, workedOrgInfoPath, e);
                            returnValue = false;
                        }
                    }
                }
                else
                {
                    // delete targeted orginfo.json and copy original back
                    if(File.Exists(_orgInfoPath))
                    {
                        // The delete and the copy below have no guard of their own; their
                        // exceptions reach the outer catch, which returns false.
                        File.Delete(_orgInfoPath);
                    }
                    if (File.Exists(_oldFromOrgInfoFile))
                    {
                        File.Copy(_oldFromOrgInfoFile, _orgInfoPath);
                    }
                    // After the original is restored, the marker is archived under a failed name.
                    // GetFromOrgInfo then returns null, so the next policy does not repeat the
                    // rollback.
                    string failedToOrgInfoFile = string.Format("org_migration_to_orginfo_old_failed_{0}.json", DateTime.Now.ToString("yyyy-MM-d--HH-mm-ss"));
                    string failedToOrgInfoPath = Path.Combine(_workingDirectory, failedToOrgInfoFile);
                    if (File.Exists(_oldFromOrgInfoFile))
                    {
                        try
                        {
                            File.Move(_oldFromOrgInfoFile, failedToOrgInfoPath);
                        }
                        catch (Exception e)
                        {
                            _logger.LogWarn("UnmarkMigrationOrgInfoOld:Exception while moving failed migrated-from orginfo {0} to {1}: {2}", _oldFromOrgInfoFile, failedToOrgInfoPath, e);
                            returnValue = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarn("UnmarkMigrationOrgInfoOld: Got unexpected error: {0}", e);
                returnValue = false;
            }
            _logger.LogDebug("UnmarkMigrationOrgInfoOld Exit with {0}", returnValue.ToString());
            return returnValue;
        }

        /// <summary>
        /// Static so it can run before an instance is set up; the files are those of
        /// workingDirectory.
        /// </summary>
        public static bool UnmarkMigrationOrgInfoNew(bool worked, ILogging logger, string workingDirectory)
        {
            logger.LogDebug("UnmarkMigrationOrgInfoNew Entered with {0}", worked.ToString());
            bool returnValue = true;
            string orgInfoJSON = Path.Combine(workingDirectory, "OrgInfo.json");
            string toOrgInfoJSON = Path.Combine(workingDirectory, "org_migration_to_orginfo.json");
            try
            {
                // Success path: back up the current OrgInfo.json, overwrite it with the staged
                // file, then archive the staged file so that GetToOrgInfo returns null afterwards.
                if (worked)
                {
                    // One timestamp names both archives, so the old-org and new-org copies from a
                    // single migration can be paired.
                    string fromOrgTime = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                    string toOrgInfoFile = string.Format("org_migration_to_orginfo_worked_new_org_{0}.json", fromOrgTime);
                    string fromOrgInfoFile = string.Format("org_migration_to_orginfo_worked_old_org_{0}.json", fromOrgTime);
                    string toOrgInfoPath = Path.Combine(workingDirectory, toOrgInfoFile);
                    string fromOrgInfoPath = Path.Combine(workingDirectory, fromOrgInfoFile);
                    if (File.Exists(orgInfoJSON))
                    {
                        try
                        {
                            // This copy does not overwrite. If a backup with the same name already
                            // exists it throws, and the failure is logged without changing the
                            // return value.
                            System.IO.File.Copy(orgInfoJSON, fromOrgInfoPath);
                        }
                        catch (Exception e)
                        {
                            logger.LogWarn("UnmarkMigrationOrgInfoNew: Exception while moving orginfo {0} to {1}: {2}", orgInfoJSON, fromOrgInfoPath, e);
                        }
                    }
                    if (File.Exists(toOrgInfoJSON))
                    {
                        try
                        {
                            // Overwrite is needed because OrgInfo.json normally exists. A failed
                            // copy sets the result to false but does not stop the move below.
                            System.IO.File.Copy(toOrgInfoJSON, orgInfoJSON, true );
                        }
                        catch (Exception e)
                        {
                            logger.LogWarn("UnmarkMigrationOrgInfoNew: Exception while copying migrated-to orginfo {0} to {1}: {2}", toOrgInfoJSON, orgInfoJSON, e);
                            returnValue = false;
                        }
                        try
                        {
                            System.IO.File.Move(toOrgInfoJSON, toOrgInfoPath);
                        }
                        catch (Exception e)
                        {
                            logger.LogWarn("UnmarkMigrationOrgInfoNew: Exception while moving migrated-to orginfo {0} to {1}: {2}", toOrgInfoJSON, toOrgInfoPath, e);
                            returnValue = false;
                        }
                    }
                }
                else
                {
                    // Failure path: only the staged file is renamed aside, and OrgInfo.json stays
                    // on the current org.
                    string toOrgTime = DateTime.Now.ToString("yyyy-MM-d--HH-mm-ss");
                    string failedToOrgInfoFile = string.Format("org_migration_to_orginfo_failed_new_org_{0}.json", toOrgTime);
                    string failedToOrgInfoPath = Path.Combine(workingDirectory, failedToOrgInfoFile);
                    string failedFromOrgInfoFile = string.Format("org_migration_to_orginfo_failed_new_org_{0}.json", DateTime.Now.ToString("yyyy-MM-d--HH-mm-ss"));
                    string failedFromOrgInfoPath = Path.Combine(workingDirectory, failedFromOrgInfoFile);
                    if (File.Exists(toOrgInfoJSON))
                    {
                        try
                        {
                            File.Move(toOrgInfoJSON, failedToOrgInfoPath);
                        }
                        catch (Exception e)
                        {
                            logger.LogWarn("UnmarkMigrationOrgInfoNew: Exception while moving migrated-to orginfo {0} to {1}: {2}", toOrgInfoJSON, failedToOrgInfoPath, e);
                            returnValue = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogWarn("UnmarkMigrationOrgInfoNew: Got unexpected error: {0}", e);
                returnValue = false;
            }
            logger.LogDebug("UnmarkMigrationOrgInfoNew Exit with {0}", returnValue.ToString());
            return returnValue;
        }

        /// <summary>
        /// Any exception, including from the restart, is logged and swallowed.
        /// </summary>
        public static void RestartWithMessage(bool succeeded, bool restart, string oldOrganizationId, string newOrganizationId, ILogging logger, IServiceRestarter restarter, string workingDirectory)
        {
            logger.LogDebug("RestartWithMessage Entered with {0} {1} '{2}' and '{3}'", succeeded.ToString(), restart.ToString(), oldOrganizationId, newOrganizationId);
            try
            {
                // say something
                logger.LogInfo("**********************************************************************************");
                // The banner wording depends on both flags. With restart false, nothing else
                // happens after the banner is logged.
                if (succeeded)
                {
                    logger.LogInfo("** This client will migrate from org {0} to org {1}{2}", oldOrganizationId, newOrganizationId, restart ? " after restart" : "");
                }
                else
                {
                    logger.LogInfo("** This client will migrate from org {0} to org {1} FAILED{2}", oldOrganizationId, newOrganizationId, restart ? " - RESTARTING" : "");
                }
                logger.LogInfo("**********************************************************************************");
                if (restart)
                {
                    logger.LogInfo("triggering restart...");
                    // Force a sync on reboot
                    logger.LogDebug("Forcing sync file on reboot because it is often wrong after org migration");
                    // Deleting the cached sync result makes the restarted client fetch a fresh
                    // one. File.Delete does not throw for a missing file, and any other failure is
                    // logged without blocking the restart.
                    string syncFilePath = Path.Combine(workingDirectory, "sync-latest.json");
                    try
                    {
                        File.Delete(syncFilePath);
                    }
                    catch( Exception e )
                    {
                        logger.LogWarn("Exception while deleting syncdata{0} : {1}", syncFilePath, e);
                    }
                    restarter.TriggerRestart(true);
                }
            }
            catch (Exception e)
            {
                logger.LogError("Exception occurred while attempting to migrate this device ({0}) to org {1}: {2}", oldOrganizationId, newOrganizationId, e);
            }
            logger.LogDebug("RestartWithMessage Exited");
        }

        /// <summary>
        /// Runs as the NewPolicyOrProfileEvent handler. It sets toOrgMigration before any early
        /// return, so the caller always receives whatever staged destination exists. At the end it
        /// reads the staged file again to include anything written here. The profile and
        /// newlyProvisionnedProfile arguments are only logged.
        /// </summary>
        public void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile, out OrgInfoData toOrgMigration)
        {
            // if we did a migration, the caller needs the new OrgInfo
            OrgInfoData stagedToOrgInfo = GetToOrgInfo(_logger);
            toOrgMigration = stagedToOrgInfo;

            _logger.LogVerbose("ApplyPolicyAndProfile Entered with {0} {1} and '{2}'", policy == null ? "NULL" : policy.ToString(), profile == null ? "NULL" : profile.ToString(), newlyProvisionnedProfile);
            if ( policy == null )
            {
                return;
            }
            // desiredOrgInfo starts as the current OrgInfo.json. Fields other than org id, user id
            // and fingerprint therefore carry over into the staged file.
            OrgInfoData desiredOrgInfo = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(_orgInfoPath));
            OrgInfoData oldOrgInfo = GetFromOrgInfo(_logger);

            // A ".from" marker means an old-form migration is pending. It is rolled back, the
            // client restarts with a failure message, and no new migration is staged on this call.
            if (oldOrgInfo != null )
            {
                _logger.LogDebug("ApplyPolicyAndProfile: Old form migration - aborting old style migration", oldOrgInfo.OrganizationId );
                this.UnmarkMigrationOrgInfoOld(false);
                RestartWithMessage(false, true, oldOrgInfo.OrganizationId, desiredOrgInfo.OrganizationId, _logger, _restarter, _workingDirectory);
                return;
            }

            string desiredUserId = null, desiredFP = null, desiredOrgId = null;
            bool organizationChange = false;
            // organizationChange is true exactly when the policy carries OrgInfo, so once the
            // check below passes it is always true.
            if ( policy.OrgInfo != null )
            {
                organizationChange = true;
                desiredUserId = policy.OrgInfo.UserId;
                desiredFP = policy.OrgInfo.Fingerprint;
                desiredOrgId = policy.OrgInfo.OrganizationId;
            }

            // If we are migrating but do not have all the necessary info to migrate, give up until next time hoping it shows up next sync
            if (  String.IsNullOrEmpty(desiredOrgId) || "0" == desiredOrgId ||
                  String.IsNullOrEmpty(desiredUserId) || "0" == desiredUserId ||
                  String.IsNullOrEmpty(desiredFP) || "0" == desiredFP )
            {
                // "0" counts as missing, the same as null or empty. A policy without OrgInfo
                // leaves all three values null and returns quietly. A policy with OrgInfo but,
                // say, Fingerprint "0" returns with a warning.
                if (organizationChange)
                {
                    _logger.LogWarn("ApplyPolicyAndProfile: Destination orgId, userId or Fingerprint is missing; migration aborted");
                }
                return;
            }


            _logger.LogDebug("ApplyPolicyAndProfile: Called with valid org migration info - userid: '{0}', fingerprint: '{1}' and orgID: '{2}'", desiredUserId, desiredFP, desiredOrgId);
            try
            {

                if (organizationChange)
                {
                    // If the staged file already targets this org, nothing is rewritten, and
                    // toOrgMigration keeps that staged info.
                    if (stagedToOrgInfo != null && desiredOrgId == stagedToOrgInfo.OrganizationId)
                    {
                        _logger.LogDebug("ApplyPolicyAndProfile: New form migration is in progress and Destination org id {0} matches current org id ({1}) - abort it", desiredOrgId, stagedToOrgInfo.OrganizationId);
                        return;
                    }
                    // The marker is read again here. If both a staged file and a marker are
                    // present, the staged file is set aside as failed and the client restarts with
                    // a failure message.
                    oldOrgInfo = GetFromOrgInfo(_logger);
                    if ( oldOrgInfo != null )
                    {
                        if ( stagedToOrgInfo != null )
                        {
                            _logger.LogDebug("ApplyPolicyAndProfile: Old form migration is in progress an sync indicates it is over {0}) - abort old style migration", stagedToOrgInfo.OrganizationId);
                            OrgMigrator.UnmarkMigrationOrgInfoNew(false, _logger, _workingDirectory);
                            RestartWithMessage(false, true, stagedToOrgInfo.OrganizationId, desiredOrgId, _logger, _restarter, _workingDirectory);
                        }
                        return;
                    }
                }

                // _orgInfo is the org info given at registration. When the policy's org equals it,
                // no migration is needed and any staged file is left untouched.
                if (_orgInfo.OrganizationId == desiredOrgId)
                {
                    _logger.LogDebug("ApplyPolicyAndProfile: Destination org id matches current org id ({0}); no need for migration", _orgInfo.OrganizationId);
                    // must not be migration
                    return;
                }
                else
                {
                    desiredOrgInfo.OrganizationId = desiredOrgId;
                    desiredOrgInfo.UserId = desiredUserId;
                    desiredOrgInfo.Fingerprint = desiredFP;

                    string desiredOrgInfoJSON = JSONHandler.Serialize<OrgInfoData>(desiredOrgInfo);
                    // An existing staged file for a different org is replaced, so the most recent
                    // policy wins.
                    if (System.IO.File.Exists(_toOrgInfoFile))
                    {
                        _logger.LogDebug("ApplyPolicyAndProfile: deleting TO orginfo ...");
                        System.IO.File.Delete(_toOrgInfoFile);
                    }
                    _logger.LogDebug("ApplyPolicyAndProfile: writing new TO orginfo.json...");
                    System.IO.File.WriteAllText(_toOrgInfoFile, desiredOrgInfoJSON);
                    _logger.LogDebug("ApplyPolicyAndProfile: new org info: {0}", desiredOrgInfoJSON);
                }
        
            }
            catch (Exception e)
            {
                // Failures while staging are logged and not rethrown. The final read below then
                // reports whatever staged file exists.
                _logger.LogError("ApplyPolicyAndProfile: Exception occurred while attempting to migrate this device ({0}) to org {1}: {2}", _config.DeviceId, policy.OrgInfo.OrganizationId, e);
            }
            toOrgMigration = GetToOrgInfo(_logger);
            _logger.LogDebug("ApplyPolicyAndProfile Exited");
        }

    }
}
