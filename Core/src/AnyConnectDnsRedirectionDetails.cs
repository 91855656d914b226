/*
 * Holds one DNS redirection setting: an on/off flag plus allowlist, ignored process IDs and
 * resolver lists. It offers element-by-element equality and a copy whose lists are independent of
 * the source.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;

using DWORD = System.UInt32;

namespace Core
{
    internal class AnyConnectDnsRedirectionDetails
    {
        public bool redirect = false;
        public List<string> allowlist = new List<string>();
        public List<uint> ignorePids = new List<uint>();
        public List<string> resolvers = new List<string>();

        /// <summary>
        /// Order-sensitive: allowlists ["a","b"] and ["b","a"] compare unequal. The counts are
        /// checked first, so each index loop stays in range for both objects. The string !=
        /// compares values, not references. This overload does not override object.Equals.
        /// </summary>
        public bool Equals(AnyConnectDnsRedirectionDetails other)
        {
            if (other == null)
            {
                return false;
            }

            if (this.redirect != other.redirect)
            {
                return false;
            }

            if (this.allowlist.Count != other.allowlist.Count)
            {
                return false;
            }

            if (this.ignorePids.Count != other.ignorePids.Count)
            {
                return false;
            }

            if (this.resolvers.Count != other.resolvers.Count)
            {
                return false;
            }

            for (int i = 0; i < this.allowlist.Count; i++)
            {
                if (this.allowlist[i] != other.allowlist[i])
                {
                    return false;
                }
            }
            for (int i = 0; i < this.ignorePids.Count; i++)
            {
                if (this.ignorePids[i] != other.ignorePids[i])
                {
                    return false;
                }
            }
            for (int i = 0; i < this.resolvers.Count; i++)
            {
                if (this.resolvers[i] != other.resolvers[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each list is rebuilt, so adding to or removing from the copy's lists leaves the original
        /// untouched. Sharing the elements is harmless because strings and uints are immutable.
        /// </summary>
        public AnyConnectDnsRedirectionDetails Copy()
        {
            var copy = new AnyConnectDnsRedirectionDetails();

            copy.redirect = this.redirect;
            copy.allowlist = new List<string>(this.allowlist);
            copy.ignorePids = new List<uint>(this.ignorePids);
            copy.resolvers = new List<string>(this.resolvers);

            return copy;
        }
    }
}
