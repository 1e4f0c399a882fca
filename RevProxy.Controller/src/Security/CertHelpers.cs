using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RevProxy.Controller;

/// <summary>
/// PEM and thumbprint helpers shared by the certificate-handling code.
/// </summary>
public static class CertHelpers
{
    private const string RsaAlgorithmOid = "1.2.840.113549.1.1.1";

    /// <summary>
    /// Every certificate in the PEM text, in order.
    /// </summary>
    public static X509Certificate2Collection ImportPemChain(string pem)
    {
        var certificates = new X509Certificate2Collection();
        certificates.ImportFromPem(pem);
        return certificates;
    }

    /// <summary>
    /// SHA-256 of the DER encoding as 64 upper-case hex digits.
    /// </summary>
    public static string ThumbprintSha256(X509Certificate2 certificate) =>
        certificate.GetCertHashString(HashAlgorithmName.SHA256);

    /// <summary>
    /// The first certificate of the PEM text, without a key.
    /// </summary>
    public static X509Certificate2 LoadPemCertificateOnly(string pem) =>
        X509Certificate2.CreateFromPem(pem);

    /// <summary>
    /// The certificate with its private key attached. A key that parses but belongs to another
    /// certificate is not attached, so the result has no private key.
    /// </summary>
    public static X509Certificate2 LoadPemPair(string certificatePem, string privateKeyPem)
    {
        var certificate = X509Certificate2.CreateFromPem(certificatePem);
        using AsymmetricAlgorithm key = certificate.GetKeyAlgorithm() == RsaAlgorithmOid ? RSA.Create() : ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        if (!key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(certificate.PublicKey.ExportSubjectPublicKeyInfo()))
        {
            return certificate;
        }

        using (certificate)
        {
            return key is RSA rsa ? certificate.CopyWithPrivateKey(rsa) : certificate.CopyWithPrivateKey((ECDsa)key);
        }
    }
}
