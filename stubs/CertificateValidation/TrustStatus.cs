// Stand-in for Evritra.CertificateValidation (the Windows signature checks of the update engine and the add-ins).
namespace Evritra.CertificateValidation
{
    /// <summary>
    /// Result of a signature check. The callers name the good result in several ways; they share its value.
    /// </summary>
    public enum TrustStatus
    {
        Trusted = 0,
        Trust = Trusted,
        Valid = Trusted,
        Ok = Trusted,
        Pass = Trusted,
        Success = Trusted,
        SUCCESS = Trusted,
        TD_TRUST_STATE_VERIFIED = Trusted,
        /// <summary>Not signed, signature broken, or signed by a publisher that is not trusted</summary>
        DonotTrust,
        FileNotFound,
        AccessDenied
    }
}
