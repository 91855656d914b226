namespace ERCService
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Core;

    /// <summary>
    /// Applies the recovery option of the policy (recovery_options.flag overrides it) to the
    /// service's failure actions through the service manager's command line, sc.exe in the system
    /// directory. 0 means no failure actions; any other value means the service manager restarts
    /// the service when it fails, three times a minute apart, the failure count reset after a day.
    /// No other bit is interpreted.
    /// </summary>
    public class ServiceRecoveryModifier : IServiceRecoveryModifier
    {
        private readonly string _serviceName;

        public ServiceRecoveryModifier(string serviceName)
        {
            _serviceName = serviceName;
        }

        public void ApplyPolicy(ILogging logger, SyncResponseData policy)
        {
            int flagOptions = Flags.GetFlags(logger).RecoveryOptions;
            long options = flagOptions >= 0 ? (long)flagOptions : policy.ErcRecoveryOptions;
            string arguments = options == 0
                ? String.Format("failure {0} reset= 0 actions= \"\"", _serviceName)
                : String.Format("failure {0} reset= 86400 actions= restart/60000/restart/60000/restart/60000", _serviceName);
            logger.LogInfo("Applying recovery options {0}{1}: sc.exe {2}", options, flagOptions >= 0 ? " (flag)" : string.Empty, arguments);
            using (Process sc = Process.Start(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments))
            {
                sc.WaitForExit();
                logger.LogInfo("sc.exe exited with {0}", sc.ExitCode);
            }
        }
    }
}
