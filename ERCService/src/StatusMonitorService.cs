/*
 * Answers client status polls and attaches a stop-key message. When a submitted key validates, it
 * either shuts the service down at once or starts a 60-second countdown. That countdown is kept in
 * static fields, so it survives the per-request instances. The shutdown itself only happens on a
 * later GetStatus call made after the deadline.
 */
namespace ERCService
{
    using System;
    using Core;

    public class StatusMonitorService : IErcStatusDataMonitor
    {

        #region Timer and Message Storage
        //Static items are shared by all instances. Instance values are reconstructed by the WCF service on each request
        static bool _shutdownTimerActive = false;
        /// <summary>
        /// Persists across calls, so an invalid-key or countdown message keeps being returned until
        /// overwritten.
        /// </summary>
        static string _lastMessage = ""; 
        static DateTime _shutdownTimerStart = DateTime.MinValue;
        #endregion


        #region Interface Members
        public ErcStatusData GetStatus(bool checkStopKey, string stopKey, Core.Validate.validFor restrictToMask, bool usingUninstallKeyForStop)
        {
            //Get status of service
            var ret = Program.Service.GetStatus();
            
            if (_shutdownTimerActive)
            {
                TimeSpan elapsed = DateTime.Now - _shutdownTimerStart;
                // Example: 45 seconds elapsed gives 15; at 1 the text reads "second"; at 0 or
                // below, shutdown runs.
                int toKill = 60 - (int)elapsed.TotalSeconds;
                _lastMessage = string.Concat("Key Validated - stopping service in ", toKill.ToString(), " second");
                if(toKill > 1)
                    _lastMessage += "s";

                if(toKill < 1)
                    Program.Service.DoShutdown();

            }
            
            //check if the user attempted to shut down
            if (checkStopKey)
            {
                Exception e;
                string requiredKey = "";
                if(usingUninstallKeyForStop)
                    requiredKey = Flags.GetFlags(ERCService._logger).CannotUninstallServiceWithoutKey;
                else
                    requiredKey = Flags.GetFlags(ERCService._logger).CannotStopServiceWithoutKey;
 
                // The validation result is a flag set, and any bit shared with restrictToMask
                // counts as valid.
                if ((Validate.verifyUninstallCodeValid(stopKey, ret.deviceID, ret.orgID, requiredKey, out e) & restrictToMask) != 0)
                {
                    ret.stopKeyValidated = true;
                    // The countdown message first appears on the next poll, because it is built
                    // above this step.
                    if (usingUninstallKeyForStop)
                        Program.Service.DoShutdown();
                    else if ((restrictToMask & Validate.validFor.uninstall) != 0)
                        Program.Service.DoShutdown();
                    else
                    {
                        _shutdownTimerActive = true;
                        _shutdownTimerStart = DateTime.Now;
                    }
                }
                else
                {
                    _lastMessage = "INVALID KEY at " + DateTime.Now.ToString();
                    ret.stopKeyValidated = false;
                }
            }

            // Returned even when checkStopKey is false.
            ret.stopKeyMessage = _lastMessage;
            return ret;
        }

       
        #endregion
    }
}
