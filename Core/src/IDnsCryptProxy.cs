using System;

namespace Core
{
    /// <summary>
    /// The local DNS proxy of one address family, as the state machine drives it.
    /// </summary>
    public interface IDnsCryptProxy : IDisposable
    {
        /// <summary>
        /// The transport of the running launch (Unknown when not running).
        /// </summary>
        ProxyState State { get; }
        bool IsRunning { get; }
        int PID { get; }

        /// <summary>
        /// The address the proxy listens on ("127.0.0.1" or "::1"), port 53.
        /// </summary>
        string Localhost { get; }

        /// <summary>
        /// The cloud resolver of the current launch.
        /// </summary>
        string AldedexResolver { get; }

        /// <summary>
        /// Cloud resolver addresses to try first; never empty.
        /// </summary>
        string[] AldedexResolverPrimaryCandidates { get; }
        string[] AldedexResolverSecondaryCandidates { get; }

        /// <summary>
        /// True when the proxy is not running or was launched with other parameters.
        /// </summary>
        bool ShouldRestart(DnsCryptProxy.ExecutionParameters parameters, out string restartMessage);

        /// <summary>
        /// Writes the proxy's files, launches it and waits until it listens; false when it could not.
        /// </summary>
        bool Start(DnsCryptProxy.ExecutionParameters parameters);

        /// <summary>
        /// Stops the proxy if it runs; may be called any number of times.
        /// </summary>
        void Stop();

        /// <summary>
        /// Forgets the last launch, so that the next ShouldRestart is true.
        /// </summary>
        void ClearLaunch();
    }
}
