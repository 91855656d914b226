/*
 * Runs the cloud stub script (cloud.py) as a child process for tests. It serves HTTPS with a
 * certificate that is made once per test run and trusted only through a per-run user certificate
 * store. The static fields build that certificate the first time the class is used. Each instance
 * owns its own data, policy and file folders and is started with Start. It gathers the stub's
 * stderr into a log that tests can search, and Dispose kills the stub.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ERC.Tests
{
    /// <summary>
    /// stubs/Cloud on 127.0.0.1:443, where tests/run.sh's network namespace sends the API host
    /// names. Its TLS certificate is trusted only in a store under a folder of this test run
    /// (XDG_CONFIG_HOME, read by Mono for its user store).
    /// </summary>
    sealed class CloudStandIn : IDisposable
    {
        /// <summary>
        /// Other tests share these values (DnsProtectionTests builds its org and config from them),
        /// so they must match what WriteOrgInfo and SeedKnownDevice write.
        /// </summary>
        public const string OrgId = "1234";
        public const string KnownDeviceId = "0123456789ABCDEF";
        /// <summary>
        /// Static initializers run in declaration order. Root must stay above s_certs, because
        /// MakeTrustedCertificate uses Root to find the certificate script.
        /// </summary>
        public static readonly string Root = FindRoot();
        private static readonly string s_certs = MakeTrustedCertificate();
        /// <summary>
        /// Each instance gets fresh folders, passed to the stub as --data, --policy-dir and
        /// --files, so two instances never share stub state.
        /// </summary>
        public readonly string Data = TestDirs.Make();
        public readonly string Policies = TestDirs.Make();
        public readonly string Files = TestDirs.Make();
        /// <summary>When set, the stand-in is also the cloud resolver on this address, ports 53 and 443.</summary>
        public string DnsHost;
        /// <summary>
        /// The stderr reader thread fills this and the test thread reads it, which is why every
        /// access takes the lock.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder();
        private Process _cloud;

        public static void WriteOrgInfo(string dir)
        {
            File.WriteAllText(Path.Combine(dir, "OrgInfo.json"), "{\"organizationId\":\"" + OrgId + "\",\"userId\":\"42\",\"fingerprint\":\"fp1\"}");
        }

        public string Log
        {
            get { lock (_log) { return _log.ToString(); } }
        }

        /// <summary>
        /// pattern is a regular expression matched anywhere in the whole log, so literal dots or
        /// brackets in it need escaping.
        /// </summary>
        public bool Logged(string pattern)
        {
            return Regex.IsMatch(Log, pattern);
        }

        public void SeedKnownDevice()
        {
            // Writes one device entry keyed by KnownDeviceId into the folder the stub gets as
            // --data. The device key is this machine's name, and the org id and fingerprint match
            // WriteOrgInfo.
            File.WriteAllText(Path.Combine(Data, "devices.json"), "{\"" + KnownDeviceId + "\":{\"orgId\":\"" + OrgId + "\",\"deviceKey\":\""
                + Environment.MachineName + "\",\"fingerprint\":\"fp1\",\"originId\":\"100000001\",\"profileHostname\":\"h\"}}");
        }

        public void Start()
        {
            // Fails at once unless the hosts file maps the API host name. That mapping exists only
            // inside the network namespace the run script sets up.
            Assert.True(File.ReadAllText("/etc/hosts").Contains(" api.pririren.com"), "run the tests through tests/run.sh (its own network namespace)");
            var listening = new ManualResetEvent(false);
            _cloud = new Process
            {
                StartInfo = new ProcessStartInfo("python3", string.Join(" ", Path.Combine(Root, "stubs/Cloud/cloud.py"),
                    "--https-port 443 --http-port 80 --cert", Path.Combine(s_certs, "server.pem"), "--key", Path.Combine(s_certs, "server.key"),
                    "--data", Data, "--policy-dir", Policies, "--files", Files, DnsHost == null ? "" : "--dns-host " + DnsHost))
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                }
            };
            // Every stderr line goes into the log, and Start blocks until the stub reports its
            // HTTPS listener. line.Data is null once the stream closes, so the null check guards
            // the Contains call.
            _cloud.ErrorDataReceived += (sender, line) =>
            {
                lock (_log)
                {
                    _log.AppendLine(line.Data);
                }
                if (line.Data != null && line.Data.Contains("listening on https"))
                {
                    listening.Set();
                }
            };
            _cloud.Start();
            // Asynchronous reading may only begin after Start. Without it ErrorDataReceived never
            // fires, and the wait below fails after ten seconds with whatever log exists.
            _cloud.BeginErrorReadLine();
            Assert.True(listening.WaitOne(10000), "cloud stand-in did not start:\n" + Log);
        }

        public void Dispose()
        {
            if (_cloud != null && !_cloud.HasExited)
            {
                _cloud.Kill();
                _cloud.WaitForExit();
            }
        }

        private static string MakeTrustedCertificate()
        {
            string certs = TestDirs.Make();
            var make = new ProcessStartInfo("sh", string.Join(" ", Path.Combine(Root, "stubs/Cloud/make-cert.sh"), certs, "api.pririren.com", "sync.hydra.pririren.com"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Reading stdout to its end blocks until the script closes it, so the certificate
            // files exist before anything uses them.
            Process.Start(make).StandardOutput.ReadToEnd();
            // This must be set before GetFolderPath below, which resolves ApplicationData from it.
            // That places the user trust folder inside a fresh per-run folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestDirs.Make());
            string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            // Single throws unless the script left exactly one *.0 file. That file is the CA
            // certificate copied into the trust folder.
            string ca = Directory.GetFiles(certs, "*.0").Single();
            File.Copy(ca, Path.Combine(trust, Path.GetFileName(ca)));
            return certs;
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the folder of the test binaries to the first ancestor that holds
            // ERC.sln.
            while (!File.Exists(Path.Combine(dir, "ERC.sln")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }
}
