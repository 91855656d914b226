using System;
using Microsoft.Win32;
using NETWORKLIST;

namespace Core
{
    /// <summary>
    /// The network category (location) of a connection, set through the Network List Manager, and
    /// the "choose a network location" prompt Windows shows for a new network, held back while the
    /// tunnel connection comes up (the NewNetworkWindowOff key).
    /// </summary>
    public static class NetworkLocation
    {
        private const string NewNetworkWindowOffKey = @"SYSTEM\CurrentControlSet\Control\Network\NewNetworkWindowOff";
        private const int ConnectedNetworks = 1;

        /// <summary>
        /// Sets the category of the connected network named connectionName; false when there is no
        /// such network or the Network List Manager fails.
        /// </summary>
        public static bool SetLocation(ILogging logger, string connectionName, NLM_NETWORK_CATEGORY category)
        {
            try
            {
                using (var manager = new ComObject<INetworkListManager>((INetworkListManager)new NetworkListManager()))
                using (var networks = new ComObject<IEnumNetworks>(manager.obj.GetNetworks(ConnectedNetworks)))
                {
                    INetwork next;
                    uint fetched;
                    while (networks.obj.Next(1, out next, out fetched) == 0 && fetched == 1)
                    {
                        using (var network = new ComObject<INetwork>(next))
                        {
                            if (network.obj.GetName() == connectionName)
                            {
                                network.obj.SetCategory(category);
                                logger.LogInfo("network category of {0} set to {1}", connectionName, category);
                                return true;
                            }
                        }
                    }
                }
                logger.LogDebug("no connected network named {0}", connectionName);
            }
            catch (Exception e)
            {
                logger.LogWarn("could not set the network category of {0}: {1}", connectionName, e.Message);
            }
            return false;
        }

        public static void SuppressShowNetworkLocationUI(ILogging logger)
        {
            try
            {
                Registry.LocalMachine.CreateSubKey(NewNetworkWindowOffKey).Close();
                logger.LogDebug("network location prompt suppressed");
            }
            catch (Exception e)
            {
                logger.LogWarn("could not suppress the network location prompt: {0}", e.Message);
            }
        }

        public static void RestoreNetworkLocationUI(ILogging logger)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKey(NewNetworkWindowOffKey, false);
                logger.LogDebug("network location prompt restored");
            }
            catch (Exception e)
            {
                logger.LogWarn("could not restore the network location prompt: {0}", e.Message);
            }
        }
    }
}
