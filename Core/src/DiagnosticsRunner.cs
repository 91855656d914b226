using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Core
{
    /// <summary>
    /// Runs the diagnostic a policy asks for (runDiagnostic, with runDiagnosticDomain): resolves
    /// the domain through the system resolver and sends the debug probe through the local proxy,
    /// then logs the results and writes them to diagnostics.txt in the working directory. A request
    /// runs once; it runs again when a policy asks for another domain or asks anew after a policy
    /// without the request.
    /// </summary>
    public class DiagnosticsRunner
    {
        private const string ReportFileName = "diagnostics.txt";

        private readonly ILogging _logger;
        private readonly string _workingDirectory;
        private readonly AssetSync _assetSync;
        private readonly IDnsProbe _probe = new DnsProbe();
        private string _lastDomain;

        public DiagnosticsRunner(ILogging logger, string workingDirectory, AssetSync assetSync, OrgInfoData orgInfo, ConfigData config)
        {
            _logger = new LogWrapper(logger, "Diagnostics: ");
            _workingDirectory = workingDirectory;
            _assetSync = assetSync;
        }

        public void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile, out OrgInfoData toOrgMigration)
        {
            toOrgMigration = null;
            if (policy == null || !policy.RunDiagnostic)
            {
                _lastDomain = null;
                return;
            }
            string domain = string.IsNullOrEmpty(policy.RunDiagnosticDomain) ? DnsProbe.DebugDomain : policy.RunDiagnosticDomain;
            if (domain == _lastDomain)
            {
                return;
            }
            _lastDomain = domain;
            // Off the sync thread: the lookups may take seconds.
            new Thread(() => Run(domain)) { IsBackground = true, Name = "Diagnostics" }.Start();
        }

        private void Run(string domain)
        {
            string report = string.Format("time: {0:u}\norg: {1}\ndevice: {2}\ndomain: {3}\n", DateTime.UtcNow, _assetSync.OrgID, _assetSync.DeviceID, domain);
            try
            {
                report += "addresses: " + string.Join(" ", Dns.GetHostAddresses(domain).Select(a => a.ToString())) + "\n";
            }
            catch (Exception e)
            {
                report += "addresses: none (" + e.Message + ")\n";
            }
            DnsProbeResult result = _probe.Probe(_logger, "127.0.0.1", DnsProbe.DebugDomain + ".", true);
            if (result == null)
            {
                report += "proxy probe: no answer\n";
            }
            else
            {
                report += string.Format("proxy probe: resolver available {0}, server {1}, egress {2}, org {3}, device {4} (matches {5})\n",
                    result.isPririRenAvailable, result.serverId, result.egressIp, result.orgId, result.deviceId,
                    string.Equals(result.deviceId, _assetSync.DeviceID, StringComparison.OrdinalIgnoreCase));
            }
            _logger.LogInfo("{0}", report);
            try
            {
                File.WriteAllText(Path.Combine(_workingDirectory, ReportFileName), report);
            }
            catch (Exception e)
            {
                _logger.LogError("cannot write {0}: {1}", ReportFileName, e.Message);
            }
        }
    }
}
