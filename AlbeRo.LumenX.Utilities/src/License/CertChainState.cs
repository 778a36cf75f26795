namespace AlbeRo.LumenX.Utilities.License
{
    /// <summary>
    /// Result of a certificate chain check.
    /// </summary>
    public enum CertChainState
    {
        Valid,
        Invalid
    }
}
