using System.Reflection;

namespace Core
{
    public static class VersionInfo
    {
        /// <summary>
        /// The Core assembly's version as "major.minor.build".
        /// </summary>
        public static string FullVersion
        {
            get { return typeof(VersionInfo).Assembly.GetName().Version.ToString(3); }
        }
    }
}
