/*
 * Builds the "isa" telemetry record for a state machine's starting state, reduced to an ErcState.
 */
using System.Diagnostics;

namespace Core
{
    /// <summary>
    /// Written when a state machine starts: "isa | processId | state | comments".
    /// </summary>
    public class InitialStateAppliedTelemetry : StateTelemetry
    {
        public readonly ErcState state;

        public InitialStateAppliedTelemetry(DnsRunState runState)
        {
            // The state is mapped once, at construction. A run state that RunStateToErcState does
            // not list, such as DnsRunState.Reserved, becomes ErcState.Unknown. The process id, by
            // contrast, is read each time ToString runs.
            state = RunStateToErcState(runState);
        }

        public override string ToString()
        {
            return ToString(null);
        }

        public string ToString(string comments)
        {
            return FormatRecord("isa", Process.GetCurrentProcess().Id, (int)state, CleanComments(comments));
        }
    }
}
