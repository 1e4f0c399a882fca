/*
 * Converts a WorkerJoinBundleModel to compact URL-safe text and back. Encode serializes it with
 * the source-generated JSON context and then applies unpadded base64url. Decode reverses both
 * steps and rejects bundles that lack url, token or exp. TryDecode wraps Decode and turns format
 * and JSON errors into a failure result instead of an exception.
 */
using System.Text.Json;

namespace RevProxy.Models;

public static class WorkerJoinBundle
{
    public static string Encode(WorkerJoinBundleModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        byte[] utf8 = JsonSerializer.SerializeToUtf8Bytes(model, WorkerJoinBundleJsonContext.Default.WorkerJoinBundleModel);
        return Base64UrlEncode(utf8);
    }

    public static WorkerJoinBundleModel Decode(string bundleText)
    {
        if (string.IsNullOrWhiteSpace(bundleText))
        {
            throw new FormatException("Join bundle was empty.");
        }

        // Trimming lets pasted text with surrounding whitespace or newlines still decode.
        byte[] utf8 = Base64UrlDecode(bundleText.Trim());
        WorkerJoinBundleModel? model = JsonSerializer.Deserialize(utf8, WorkerJoinBundleJsonContext.Default.WorkerJoinBundleModel);
        if (model is null)
        {
            throw new FormatException("Join bundle decoded to null.");
        }

        ValidateRequired(model);
        return model;
    }

    /// <summary>
    /// The empty check here gives its own message; other errors reuse the text of the exception
    /// Decode throws.
    /// </summary>
    public static JoinBundleDecodeResult TryDecode(string bundleText)
    {
        if (string.IsNullOrWhiteSpace(bundleText))
        {
            return JoinBundleDecodeResult.Failure("Join bundle text was empty.");
        }

        try
        {
            WorkerJoinBundleModel model = Decode(bundleText);
            return JoinBundleDecodeResult.Success(model);
        }
        catch (FormatException ex)
        {
            return JoinBundleDecodeResult.Failure(ex.Message);
        }
        catch (JsonException ex)
        {
            return JoinBundleDecodeResult.Failure("Join bundle is not valid JSON: " + ex.Message);
        }
    }

    private static void ValidateRequired(WorkerJoinBundleModel model)
    {
        if (string.IsNullOrWhiteSpace(model.Url))
        {
            throw new FormatException("Join bundle is missing 'url'.");
        }

        if (string.IsNullOrWhiteSpace(model.Token))
        {
            throw new FormatException("Join bundle is missing 'token'.");
        }

        // An exp absent from the JSON deserializes to its default value, so that default is
        // treated as missing.
        if (model.Exp == default)
        {
            throw new FormatException("Join bundle is missing 'exp'.");
        }
    }

    private static string Base64UrlEncode(byte[] bytes)
    {
        // This maps standard base64 to the URL-safe alphabet and drops the '=' padding, which
        // Base64UrlDecode restores.
        return Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    private static byte[] Base64UrlDecode(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of 4: a 6-character input has mod 2 and gets "=="
        // added to make 8.
        int mod = padded.Length % 4;
        if (mod > 0)
        {
            padded = padded.PadRight(padded.Length + (4 - mod), '=');
        }

        return Convert.FromBase64String(padded);
    }
}
