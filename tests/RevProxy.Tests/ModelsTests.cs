/*
 * Checks model helpers without a server: the worker join bundle encode/decode round trip and its
 * error messages, and host-name and URL normalisation along with the inputs each refuses.
 */
using RevProxy.Models;
using RevProxy.Models.Validation;

namespace RevProxy.Tests;

public sealed class ModelsTests
{
    [Fact]
    public void WorkerJoinBundle_round_trips_and_rejects_bad_text()
    {
        var bundle = new WorkerJoinBundleModel
        {
            Url = "https://controller.example.test",
            Token = "secret-token",
            Exp = new DateTimeOffset(2027, 1, 2, 3, 4, 5, TimeSpan.Zero),
            RegionId = Guid.NewGuid(),
            RegionCode = "eu-1",
            Pool = "default",
        };

        var decoded = WorkerJoinBundle.Decode(WorkerJoinBundle.Encode(bundle));

        Assert.Equal(bundle.Url, decoded.Url);
        Assert.Equal(bundle.Token, decoded.Token);
        Assert.Equal(bundle.Exp, decoded.Exp);
        Assert.Equal(bundle.RegionId, decoded.RegionId);
        Assert.False(WorkerJoinBundle.TryDecode("  ").IsSuccess);
        Assert.False(WorkerJoinBundle.TryDecode("not*base64").IsSuccess);
        // A bundle with no Token still encodes, but decoding it reports the missing field by its
        // wire name.
        var missingToken = WorkerJoinBundle.TryDecode(WorkerJoinBundle.Encode(new WorkerJoinBundleModel { Url = "https://x.test", Exp = bundle.Exp }));
        Assert.Equal("Join bundle is missing 'token'.", missingToken.Error);
    }

    [Theory]
    [InlineData("*.Example.COM.", true, "*.example.com")]
    [InlineData("192.168.1.10", false, "")]
    [InlineData("localhost", false, "")]
    [InlineData("*.com", false, "")]
    public void HostNameValidator_normalizes_or_rejects(string raw, bool accepted, string expected)
    {
        // Worked case: "*.Example.COM." is lowercased and loses its trailing dot. An IP literal,
        // localhost and a wildcard directly over a one-label suffix are refused; each leaves
        // normalized empty and sets error.
        Assert.Equal(accepted, HostNameValidator.TryNormalize(raw, out var normalized, out var error));
        Assert.Equal(expected, normalized);
        Assert.Equal(accepted, error is null);
    }

    [Theory]
    [InlineData("HTTPS://Origin.Example:443/app?x=1", "https://origin.example/app?x=1")]
    [InlineData("ftp://origin.example/", null)]
    [InlineData("http://user:pw@origin.example/", null)]
    public void UrlValidator_normalizes_or_rejects(string raw, string? expected)
    {
        // Scheme and host are lowercased and the https default port 443 is dropped, while path and
        // query stay. Other schemes and URLs with user info are refused with a null result.
        var accepted = UrlValidator.TryNormalize(raw, out var normalized, out _);
        Assert.Equal(expected is not null, accepted);
        Assert.Equal(expected, normalized?.ToString());
    }
}
