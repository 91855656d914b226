namespace Core
{
    /// <summary>
    /// Outcome of one A or AAAA check of a resolver (NetworkProbe.VerifyResolver).
    /// </summary>
    public enum ResolverVerificationResult
    {
        NoResponse,
        UnexpecteddResponse,
        Ok,
        SuspiciousResponse,
        Dns64Response,
        Verified
    }
}
