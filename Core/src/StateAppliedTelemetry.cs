/*
 * Builds the "sa" telemetry record written when a state machine applies a state. It holds both
 * states reduced to ErcState, plus the flags and probe group id of that change.
 */
using System.Diagnostics;

namespace Core
{
    /// <summary>
    /// Written when a state machine applies a state: "sa | processId | state | previousState |
    /// behindVa | onTrustedNetwork | cloudResponded | encrypted | probeGroupId | comments".
    /// </summary>
    public class StateAppliedTelemetry : StateTelemetry
    {
        public readonly ErcState state;
        public readonly ErcState previousState;
        public readonly bool behindVa;
        public readonly bool onTrustedNetwork;
        public readonly bool cloudResponded;
        public readonly bool encrypted;
        public readonly int probeGroupId;

        public StateAppliedTelemetry(DnsRunState runState, DnsRunState previousRunState, bool behindVa, bool onTrustedNetwork, bool cloudResponded, bool encrypted, int probeGroupId)
        {
            // Both run states go through RunStateToErcState at construction. For example, a move
            // from DnsRunState.Protected to DnsRunState.BehindNetwork stores previousState
            // Protected and state TrustedNetwork. FormatRecord receives both as their integer
            // values.
            state = RunStateToErcState(runState);
            previousState = RunStateToErcState(previousRunState);
            this.behindVa = behindVa;
            this.onTrustedNetwork = onTrustedNetwork;
            this.cloudResponded = cloudResponded;
            this.encrypted = encrypted;
            this.probeGroupId = probeGroupId;
        }

        /// <summary>
        /// Without an argument, the record is built with null comments. The process id is read at
        /// formatting time, not when the object is made.
        /// </summary>
        public override string ToString()
        {
            return ToString(null);
        }

        public string ToString(string comments)
        {
            return FormatRecord("sa", Process.GetCurrentProcess().Id, (int)state, (int)previousState, behindVa, onTrustedNetwork,
                                cloudResponded, encrypted, probeGroupId, CleanComments(comments));
        }
    }
}
