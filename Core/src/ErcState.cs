namespace Core
{
    /// <summary>
    /// The client's overall state as written (as a number) in telemetry records.
    /// </summary>
    public enum ErcState
    {
        Unknown = 0,
        Unprotected = 1,
        Protected = 2,
        Encrypted = 3,
        BehindVA = 4,
        TrustedNetwork = 5,
        Disabled = 6
    }
}
