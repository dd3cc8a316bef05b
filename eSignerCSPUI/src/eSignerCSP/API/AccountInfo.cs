using System.Collections.Generic;

namespace eSignerCSP.API
{
    /// <summary>
    /// Account of the automated mode; its TOTP secret serves every certificate.
    /// </summary>
    public class AccountInfo
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string TOTPSecret { get; set; }
    }

    /// <summary>
    /// The account as it is saved, with a TOTP secret per certificate serial; a certificate that
    /// has none uses TOTPSecret.
    /// </summary>
    public class AccountInfo2 : AccountInfo
    {
        public List<CertificateTotpModel> Certificates { get; set; }
    }

    public class CertificateTotpModel
    {
        public string CertSerial { get; set; }

        public string TOTPSecret { get; set; }
    }
}
