/*
 * Parses a PEM leaf certificate, its private key and an optional PEM intermediate chain, checks
 * that the key is attached and that the chain has no fatal errors, and returns either a summary of
 * the certificate or an error message. ParseAndValidate loads the key pair, imports the
 * intermediates, hands both to ValidateChain, then reads names and validity dates from the leaf.
 * The failures it catches come back as a result with a null bundle instead of an exception. The
 * leaf is disposed on every path after it loads.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RevProxy.Models;

namespace RevProxy.Controller.Services;

public static class CertificateBundleParser
{
    public static CertificateParseResult ParseAndValidate(string leafPem, string chainPem, string privateKeyPem)
    {
        if (string.IsNullOrWhiteSpace(leafPem))
        {
            return new CertificateParseResult(null, "Leaf certificate PEM is required.");
        }

        if (string.IsNullOrWhiteSpace(privateKeyPem))
        {
            return new CertificateParseResult(null, "Private key PEM is required.");
        }

        X509Certificate2 leaf;
        X509Certificate2Collection intermediates;
        bool chainProvided;

        try
        {
            leaf = CertHelpers.LoadPemPair(leafPem, privateKeyPem);
        }
        catch (CryptographicException ex)
        {
            return new CertificateParseResult(null, "Certificate or private key could not be parsed: " + ex.Message);
        }
        catch (ArgumentException ex)
        {
            return new CertificateParseResult(null, "Certificate or private key could not be parsed: " + ex.Message);
        }

        // A leaf without an attached private key is reported as a key mismatch, and it is disposed
        // before returning because the finally block below has not started yet.
        if (!leaf.HasPrivateKey)
        {
            leaf.Dispose();
            return new CertificateParseResult(null, "Private key does not match the leaf certificate.");
        }

        intermediates = [];
        // Whether a chain was supplied changes how ValidateChain treats an incomplete path, so the
        // flag is kept separately from the possibly empty collection.
        chainProvided = !string.IsNullOrWhiteSpace(chainPem);
        if (chainProvided)
        {
            try
            {
                intermediates.ImportFromPem(chainPem.AsSpan());
            }
            catch (CryptographicException ex)
            {
                leaf.Dispose();
                return new CertificateParseResult(null, "Chain certificate(s) could not be parsed: " + ex.Message);
            }
        }

        // The finally block disposes the leaf and the intermediates on both success and rejection.
        // The bundle only holds copied strings and dates, so nothing in it refers to a disposed
        // certificate.
        try
        {
            (IReadOnlyList<CertificateChainElementModel> chainElements, string? validationError) = ValidateChain(leaf, intermediates, chainProvided);
            if (validationError is not null)
            {
                return new CertificateParseResult(null, validationError);
            }

            IReadOnlyList<string> sans = ExtractSubjectAlternativeNames(leaf);
            string cn = leaf.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            // NotAfter is local time, so it is converted to UTC before the zero offset is
            // attached. Otherwise the offset would not match the clock time.
            DateTimeOffset expiry = new(leaf.NotAfter.ToUniversalTime(), TimeSpan.Zero);
            DateTimeOffset notBefore = new(leaf.NotBefore.ToUniversalTime(), TimeSpan.Zero);

            ParsedCertificateBundle bundle = new(cn, sans, expiry, notBefore, chainElements);
            return new CertificateParseResult(bundle, null);
        }
        finally
        {
            leaf.Dispose();
            foreach (X509Certificate2 intermediate in intermediates)
            {
                intermediate.Dispose();
            }
        }
    }

    /// <summary>
    /// A root is never required to be trusted: there is no revocation check, an unknown authority
    /// is allowed, and custom root trust is used with no roots supplied. Rejection rests only on
    /// the status flags checked below.
    /// </summary>
    private static (IReadOnlyList<CertificateChainElementModel> ChainElements, string? ValidationError) ValidateChain(
        X509Certificate2 leaf,
        X509Certificate2Collection intermediates,
        bool chainProvided)
    {
        using X509Chain chain = new();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.ExtraStore.AddRange(intermediates);

        // The Build result is ignored because an untrusted root alone would make it false. The
        // ChainStatus entries decide instead.
        chain.Build(leaf);

        foreach (X509ChainStatus status in chain.ChainStatus)
        {
            // Time, signature, cycle, extension, constraint or policy problems reject the chain
            // whether or not intermediates were given. For example, an expired leaf yields
            // "Certificate chain rejected: NotTimeValid (...)".
            if ((status.Status & (
                X509ChainStatusFlags.NotTimeValid
                | X509ChainStatusFlags.NotTimeNested
                | X509ChainStatusFlags.NotSignatureValid
                | X509ChainStatusFlags.Cyclic
                | X509ChainStatusFlags.InvalidExtension
                | X509ChainStatusFlags.InvalidPolicyConstraints
                | X509ChainStatusFlags.InvalidBasicConstraints
                | X509ChainStatusFlags.InvalidNameConstraints
                | X509ChainStatusFlags.HasNotSupportedNameConstraint
                | X509ChainStatusFlags.HasNotPermittedNameConstraint
                | X509ChainStatusFlags.HasExcludedNameConstraint
                | X509ChainStatusFlags.NoIssuanceChainPolicy)) != X509ChainStatusFlags.NoError)
            {
                return (Array.Empty<CertificateChainElementModel>(), $"Certificate chain rejected: {status.Status} ({status.StatusInformation.Trim()}).");
            }

            // PartialChain only rejects when the caller supplied a chain. A lone leaf whose issuer
            // cannot be found still passes, with a short or empty element list.
            if ((status.Status & X509ChainStatusFlags.PartialChain) != X509ChainStatusFlags.NoError && chainProvided)
            {
                return (Array.Empty<CertificateChainElementModel>(), "Supplied chain does not extend the leaf certificate to a complete path.");
            }
        }

        // Element 0 is the leaf itself, so Skip(1) keeps only the issuers, up to the furthest
        // certificate the build reached.
        CertificateChainElementModel[] elements = chain.ChainElements.Skip(1).Select(element => new CertificateChainElementModel
        {
            Subject = element.Certificate.Subject,
            Issuer = element.Certificate.Issuer,
            NotBefore = new DateTimeOffset(element.Certificate.NotBefore.ToUniversalTime(), TimeSpan.Zero),
            NotAfter = new DateTimeOffset(element.Certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero),
        }).ToArray();

        return (elements, null);
    }

    private static IReadOnlyList<string> ExtractSubjectAlternativeNames(X509Certificate2 certificate)
    {
        X509SubjectAlternativeNameExtension? sanExtension = certificate.Extensions["2.5.29.17"] as X509SubjectAlternativeNameExtension;
        if (sanExtension is null)
        {
            return Array.Empty<string>();
        }

        string[] dnsNames = sanExtension.EnumerateDnsNames().ToArray();
        IEnumerable<string> ipAddresses = sanExtension.EnumerateIPAddresses().Select(ip => ip.ToString());
        // DNS names come before IP addresses. Duplicates that differ only in case are dropped, and
        // the first occurrence is kept.
        return dnsNames.Concat(ipAddresses).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
