namespace NETWORKLIST
{
    /// <summary>
    /// Network category of the Network List Manager (netlistmgr.idl).
    /// </summary>
    public enum NLM_NETWORK_CATEGORY
    {
        NLM_NETWORK_CATEGORY_PUBLIC = 0,
        NLM_NETWORK_CATEGORY_PRIVATE = 1,
        NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED = 2
    }
}
