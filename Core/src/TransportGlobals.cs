namespace Core
{
    /// <summary>
    /// The logger Transport's static TLS detection uses; may be null.
    /// </summary>
    public static class TransportGlobals
    {
        public static ILogging transportLogger;
    }
}
