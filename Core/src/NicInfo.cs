using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// An adapter's stored defaults joined with its current unicast addresses.
    /// </summary>
    public class NicInfo
    {
        public NicDetails details;
        public List<string> unicastAddresses;
    }
}
