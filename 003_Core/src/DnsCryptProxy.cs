using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// The local DNS proxy. Only the launch parameters the NIC managers read are here so far; the
    /// DNS protection issue adds the rest (launching and watching the proxy).
    /// </summary>
    public class DnsCryptProxy
    {
        /// <summary>
        /// The proxy's launch configuration.
        /// </summary>
        public class ExecutionParameters
        {
            public List<ResolvConfBits> resolvConfContent;
        }

        /// <summary>
        /// One resolver file for the proxy.
        /// </summary>
        public class ResolvConfBits
        {
            public string[] resolvers;
        }
    }
}
