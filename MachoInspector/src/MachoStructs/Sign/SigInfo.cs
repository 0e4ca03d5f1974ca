/*
 * Holds one BouncyCastle X.509 certificate with self-signed and validity flags, printed as its
 * subject DN followed by those flags in parentheses.
 */
using Org.BouncyCastle.X509;

namespace MachoInspector.MachoStructs.Sign;

public record struct SigInfo(
    X509Certificate Cert,
    bool SelfSigned,
    bool Valid
)
{
    public readonly X509Certificate Cert = Cert;
    public readonly bool SelfSigned = SelfSigned;
    public readonly bool Valid = Valid;

    public override string ToString() =>
        $"{Cert.SubjectDN} ({(Valid ? "valid" : "invalid")}{(SelfSigned ? ", self-signed" : "")})";
}
