// Stand-in for System.Management (WMI), which Mono does not implement: a managed assembly of the
// same name, found through MONO_PATH before Mono's own. It has only what the code calls and answers
// from this machine: Win32_Processor's Architecture from the OS architecture, in WMI's numbering.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        /// <summary>
        /// Answers "select ... from Win32_Processor"; any other class is not known here.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(_queryString, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase);
            if (!match.Success || !match.Groups[1].Value.Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("WMI query not answered by this stand-in: " + _queryString);
            }

            var processor = new ManagementObject();
            processor._properties["Architecture"] = ProcessorArchitecture();
            return new ManagementObjectCollection(new List<ManagementObject> { processor });
        }

        private static ushort ProcessorArchitecture()
        {
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.X86:
                    return 0;
                case Architecture.Arm:
                    return 5;
                case Architecture.X64:
                    return 9;
                case Architecture.Arm64:
                    return 12;
                default:
                    return 0xFFFF;
            }
        }
    }
}
