// Stand-in for System.Management (WMI), which Mono does not implement: a managed assembly of the
// same name, found through MONO_PATH before Mono's own. It has only what the code calls and answers
// from this machine: Win32_Processor's Architecture from the OS architecture, in WMI's numbering.
// Other classes (Win32_NetworkAdapterConfiguration) throw on Get(), as Mono's own WMI does.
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

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(_properties); }
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> _properties;

        internal PropertyDataCollection(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(_properties[propertyName]); }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_objects.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementObject>.Enumerator _objects;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return _objects.Current; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return _objects.MoveNext();
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementObjectSearcher : IDisposable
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

        public void Dispose()
        {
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
