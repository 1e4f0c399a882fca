/*
 * Persists certificate bundles as JSON files under a configured root directory, each file named by
 * the SHA-256 hash of its reference string. StoreAsync derives the reference from the certificate
 * and version ids, and StoreAtAsync takes one from the caller; both write through WriteAsync.
 * RetrieveAsync hashes the reference the same way, so a bundle is found only with the exact same
 * reference string. It returns null for a blank reference or for a missing, unreadable or
 * malformed file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using RevProxy.Models;

namespace RevProxy.Controller.Services;

public sealed class FileSystemCertificateSecretStoreOptions
{
    public const string SectionName = "WorkerPki:FileSystemSecretStore";

    public string RootDirectory { get; init; } = Path.Combine(AppContext.BaseDirectory, "secrets");
}

public sealed class FileSystemCertificateSecretStore : ICertificateSecretStore
{
    private readonly IOptions<FileSystemCertificateSecretStoreOptions> _options;
    private readonly ILogger<FileSystemCertificateSecretStore> _logger;
    private readonly JsonSerializerOptions _serializerOptions;

    public FileSystemCertificateSecretStore(
        IOptions<FileSystemCertificateSecretStoreOptions> options,
        ILogger<FileSystemCertificateSecretStore> logger)
    {
        _options = options;
        _logger = logger;
        // Web defaults use camelCase names and case-insensitive reading. The same options serve
        // writes and reads, so files round-trip.
        _serializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    public Task<string> StoreAsync(CertificateBundleModel bundle, CancellationToken cancellationToken)
    {
        // The "D" format is the hyphenated GUID, so the same certificate and version always give
        // the same reference. Storing that version again overwrites its file.
        string reference = $"file-secret://bundles/{bundle.CertificateId:D}/{bundle.CertificateVersionId:D}";
        return WriteAsync(reference, bundle, cancellationToken);
    }

    public async Task StoreAtAsync(string reference, CertificateBundleModel bundle, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            throw new ArgumentException("Reference is required.", nameof(reference));
        }

        await WriteAsync(reference, bundle, cancellationToken);
    }

    public async Task<CertificateBundleModel?> RetrieveAsync(string secretReference, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(secretReference))
        {
            // A blank reference returns null here, whereas StoreAtAsync throws for one.
            return null;
        }

        string path = PathForReference(secretReference);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using FileStream stream = File.OpenRead(path);
            PersistedBundle? payload = await JsonSerializer.DeserializeAsync<PersistedBundle>(stream, _serializerOptions, cancellationToken);
            // A file holding JSON null deserializes to a null payload, which is returned as a
            // missing bundle.
            return payload?.Bundle;
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "Certificate bundle at {Path} could not be read; treating as missing.", path);
            return null;
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Certificate bundle at {Path} is malformed; treating as missing.", path);
            return null;
        }
    }

    private async Task<string> WriteAsync(string reference, CertificateBundleModel bundle, CancellationToken cancellationToken)
    {
        // The root is created on every write. Reads do not create it, so a missing root just makes
        // the existence check fail.
        Directory.CreateDirectory(_options.Value.RootDirectory);

        string path = PathForReference(reference);
        // The JSON is written to a sibling temporary file and then moved over the target. The
        // final path is replaced only after serialization has fully completed.
        string tempPath = path + ".tmp";
        PersistedBundle payload = new(reference, bundle);

        await using (FileStream stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, payload, _serializerOptions, cancellationToken);
        }

        File.Move(tempPath, path, overwrite: true);
        return reference;
    }

    private string PathForReference(string reference)
    {
        // Any reference becomes a 64-character uppercase hex name with no path separators, so the
        // reference text never chooses the directory.
        string fileName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reference))) + ".json";
        return Path.Combine(_options.Value.RootDirectory, fileName);
    }

    /// <summary>
    /// The reference is saved next to the bundle, but retrieval returns only the bundle.
    /// </summary>
    private sealed record PersistedBundle(string Reference, CertificateBundleModel Bundle);
}
