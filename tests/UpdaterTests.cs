/*
 * Checks that Updater.Read returns null and names one reason for each manifest it refuses: a wrong
 * or missing signature, a version that is not a string, text that isn't JSON, and a manifest URL
 * that isn't https. The https case passes "{}" and still gets the scheme reason, so the scheme is
 * checked before any field.
 */
using System;
using SirenDesktop;
using Xunit;

public class UpdaterTests
{
    static readonly Uri Manifest = new Uri("https://update.check/download/desktop.json");
    /// <summary>
    /// Well-formed 64-hex-digit sha256, so only the fault under test differs between cases.
    /// </summary>
    const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Theory]
    [InlineData("{\"version\":\"1.2.0\",\"file\":\"SirenSetup.exe\",\"sha256\":\"" + Sha + "\",\"size\":10,\"sig\":\"AAAA\"}", "manifest signature is wrong")]
    [InlineData("{\"version\":\"1.2.0\",\"file\":\"SirenSetup.exe\",\"sha256\":\"" + Sha + "\",\"size\":10}", "manifest is not signed")]
    [InlineData("{\"version\":1,\"file\":\"SirenSetup.exe\",\"sha256\":\"" + Sha + "\",\"size\":10,\"sig\":\"AAAA\"}", "manifest is missing version, file, sha256 or size")]
    [InlineData("not json", "manifest is not JSON")]
    public void ReadRefusesWithTheReason(string text, string reason)
    {
        Assert.Null(Updater.Read(text, Manifest, out var why));
        Assert.Equal(reason, why);
    }

    [Fact]
    public void ReadRefusesAManifestOverHttp()
    {
        Assert.Null(Updater.Read("{}", new Uri("http://update.check/download/desktop.json"), out var why));
        Assert.Equal("manifest is not https", why);
    }
}
