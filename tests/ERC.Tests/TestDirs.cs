using System.IO;
using System.Net.NetworkInformation;

namespace ERC.Tests
{
    static class TestDirs
    {
        /// <summary>
        /// Mono's Linux NetworkChange closes its netlink socket when the last handler goes and
        /// opens a new one for the next; a close and reopen close together crash the runner
        /// ("Operation already in progress"). The tests create and drop many NIC watchers, so one
        /// handler stays for the whole run.
        /// </summary>
        static TestDirs()
        {
            NetworkChange.NetworkAddressChanged += (sender, e) => { };
        }

        public static string Make()
        {
            string dir = Path.Combine(Path.GetTempPath(), "erc-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A file another part of the run still writes, such as a log.
        /// </summary>
        public static string ReadShared(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
