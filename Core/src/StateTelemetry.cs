/*
 * Gives the state telemetry records one shared mapping from the engine's DnsRunState to the
 * coarser ErcState they report.
 */
namespace Core
{
    public abstract class StateTelemetry : Telemetry
    {
        public static ErcState RunStateToErcState(DnsRunState runState)
        {
            // Several run states share one ErcState: BehindNetwork and both trusted-network states
            // report TrustedNetwork. Any value not listed, including DnsRunState.Reserved, reports
            // Unknown rather than throwing.
            switch (runState)
            {
                case DnsRunState.FailOpen:
                    return ErcState.Unprotected;
                case DnsRunState.Protected:
                    return ErcState.Protected;
                case DnsRunState.Encrypted:
                    return ErcState.Encrypted;
                case DnsRunState.BehindVA:
                    return ErcState.BehindVA;
                case DnsRunState.BehindNetwork:
                case DnsRunState.CalranexTrustedNetwork:
                case DnsRunState.TrustedCustomerNetwork:
                    return ErcState.TrustedNetwork;
                case DnsRunState.DisabledDueToACVpn:
                    return ErcState.Disabled;
                default:
                    return ErcState.Unknown;
            }
        }
    }
}
