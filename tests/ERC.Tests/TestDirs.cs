using System.IO;

namespace ERC.Tests
{
    static class TestDirs
    {
        public static string Make()
        {
            string dir = Path.Combine(Path.GetTempPath(), "erc-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
