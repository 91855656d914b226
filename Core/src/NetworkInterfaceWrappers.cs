/*
 * Adapts the framework's network-interface types to the project's own interfaces by wrapping each
 * framework object and forwarding member reads to it. MyNetworkInterface is the entry point:
 * GetIPProperties wraps the interface's IP properties and passes its logger down. Those properties
 * in turn wrap the IPv4, IPv6 and gateway objects they hand out. Collection properties copy into
 * new lists on each read, and the IPv4 and IPv6 getters log failures before rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Core
{
    public class MyIPv6InterfaceProperties : IIPv6InterfaceProperties
    {
        private readonly IPv6InterfaceProperties _props;

        public MyIPv6InterfaceProperties(IPv6InterfaceProperties props)
        {
            _props = props;
        }

        public int Index
        {
            get { return _props.Index; }
        }
    }

    public class MyIPv4InterfaceProperties : IIPv4InterfaceProperties
    {
        private readonly IPv4InterfaceProperties _props;

        public MyIPv4InterfaceProperties(IPv4InterfaceProperties props)
        {
            _props = props;
        }

        public int Index
        {
            get { return _props.Index; }
        }
    }

    public class MyGatewayIPAddressInformation : IGatewayIPAddressInformation
    {
        private readonly GatewayIPAddressInformation _info;

        public MyGatewayIPAddressInformation(GatewayIPAddressInformation info)
        {
            _info = info;
        }

        public IPAddress Address
        {
            get { return _info.Address; }
        }
    }

    public class MyIPInterfaceProperties : IIPInterfaceProperties
    {
        private readonly IPInterfaceProperties _iip;
        private ILogging _log;

        public MyIPInterfaceProperties(IPInterfaceProperties iip, ILogging logger)
        {
            _iip = iip;
            _log = logger;
        }

        /// <summary>
        /// Each read copies the live framework collection into a new list, so changes callers make
        /// to the result do not reach it, and repeated reads are separate snapshots.
        /// </summary>
        public ICollection<UnicastIPAddressInformation> UnicastAddresses
        {
            get { return new List<UnicastIPAddressInformation>(_iip.UnicastAddresses); }
        }

        public ICollection<IPAddress> DnsAddresses
        {
            get { return new List<IPAddress>(_iip.DnsAddresses); }
        }

        /// <summary>
        /// This public property yields the framework gateway objects; code typed as
        /// IIPInterfaceProperties gets the wrapped objects from the explicit implementation further
        /// down.
        /// </summary>
        public ICollection<GatewayIPAddressInformation> GatewayAddresses
        {
            get { return new List<GatewayIPAddressInformation>(_iip.GatewayAddresses); }
        }

        public IIPv4InterfaceProperties GetIPv4Properties()
        {
            try
            {
                IPv4InterfaceProperties props = _iip.GetIPv4Properties();
                // A null result stays null instead of becoming a wrapper around null.
                if (props == null)
                {
                    return null;
                }
                return new MyIPv4InterfaceProperties(props);
            }
            catch (NetworkInformationException)
            {
                // NetworkInformationException is treated as the expected no-IPv4 case and logged
                // only at verbose level; the bare throw rethrows it with its original stack trace.
                _log.LogVerbose("No IPv4 properties are avilable for this nic", new object[0]);
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged as an error, with the exception itself as the
                // format argument, and then rethrown unchanged.
                _log.LogError("Unexpected error attempting to get IPv4 properties: {0}", new object[] { ex });
                throw;
            }
        }

        public IIPv6InterfaceProperties GetIPv6Properties()
        {
            try
            {
                IPv6InterfaceProperties props = _iip.GetIPv6Properties();
                if (props == null)
                {
                    return null;
                }
                return new MyIPv6InterfaceProperties(props);
            }
            catch (NetworkInformationException)
            {
                _log.LogVerbose("No IPv6 properties are avilable for this nic", new object[0]);
                throw;
            }
            catch (Exception ex)
            {
                _log.LogError("Unexpected error attempting to get IPv6 properties: {0}", new object[] { ex });
                throw;
            }
        }

        /// <summary>
        /// Explicit implementation: on every read, each gateway is wrapped in a
        /// MyGatewayIPAddressInformation inside a newly built list.
        /// </summary>
        ICollection<IGatewayIPAddressInformation> IIPInterfaceProperties.GatewayAddresses
        {
            get
            {
                List<IGatewayIPAddressInformation> gateways = new List<IGatewayIPAddressInformation>();
                foreach (GatewayIPAddressInformation gateway in _iip.GatewayAddresses)
                {
                    gateways.Add(new MyGatewayIPAddressInformation(gateway));
                }
                return gateways;
            }
        }
    }

    public class MyNetworkInterface : INetworkInterface
    {
        private readonly NetworkInterface _ni;
        private ILogging _log;

        public MyNetworkInterface(NetworkInterface ni, ILogging logger)
        {
            _ni = ni;
            _log = logger;
        }

        public NetworkInterfaceType NetworkInterfaceType
        {
            get { return _ni.NetworkInterfaceType; }
        }

        public string Description
        {
            get { return _ni.Description; }
        }

        public bool IsReceiveOnly
        {
            get { return _ni.IsReceiveOnly; }
        }

        public OperationalStatus OperationalStatus
        {
            get { return _ni.OperationalStatus; }
        }

        public string Id
        {
            get { return _ni.Id; }
        }

        public string Name
        {
            get { return _ni.Name; }
        }

        public IIPInterfaceProperties GetIPProperties()
        {
            // The logger is passed on so the property wrapper can log IPv4 and IPv6 lookup
            // failures; null properties yield null.
            IPInterfaceProperties props = _ni.GetIPProperties();
            if (props == null)
            {
                return null;
            }
            return new MyIPInterfaceProperties(props, _log);
        }

        public bool Supports(NetworkInterfaceComponent networkInterfaceComponent)
        {
            return _ni.Supports(networkInterfaceComponent);
        }
    }
}
