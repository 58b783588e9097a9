/*
 * Checks LicenseValidator with a throwaway RSA key: Sign signs the payload's canonical bytes with
 * SHA-256 and PKCS#1 v1.5 padding and encodes payload and signature into one text, and each test
 * feeds that text or a broken one to Validate.
 */
using System.Security.Cryptography;
using Calvonix.Core.Licensing;

namespace Calvonix.Tests;

/// <summary>Signs with a key pair made here; nothing signs for the product's own key.</summary>
public class LicenseValidatorTests
{
    private readonly RSA _rsa = RSA.Create(2048);
    private string PublicPem => _rsa.ExportSubjectPublicKeyInfoPem();

    private string Sign(LicensePayload p) =>
        LicenseValidator.Encode(p, _rsa.SignData(LicenseValidator.CanonicalBytes(p), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    [Fact]
    public void ValidLicense_IsAccepted_EvenWithWhitespaceFromCopying()
    {
        var text = Sign(new LicensePayload { Customer = "测试店", Expires = DateTime.Today.AddDays(10) });
        // Whitespace inserted in the middle and a trailing newline must not break validation; an
        // expiry 10 days ahead gives DaysLeft 10.
        var status = LicenseValidator.Validate(text.Insert(12, "\r\n ") + "\n", PublicPem);

        Assert.True(status.IsValid);
        Assert.False(status.IsExpired);
        Assert.Equal("测试店", status.Customer);
        Assert.Equal(10, status.DaysLeft);
    }

    [Fact]
    public void TamperedPayload_IsRejected()
    {
        // The part after the dot is the signature; reusing it on a payload without expiry means it
        // no longer matches.
        var sig = Sign(new LicensePayload { Customer = "A店", Expires = DateTime.Today }).Split('.')[1];
        var forged = LicenseValidator.Encode(new LicensePayload { Customer = "A店" }, Convert.FromBase64String(sig));

        var status = LicenseValidator.Validate(forged, PublicPem);

        Assert.False(status.IsValid);
        Assert.Null(status.Payload);
        Assert.Contains("签名", status.Message);
    }

    [Fact]
    public void ExpiredLicense_IsExpiredAndNotValid()
    {
        var status = LicenseValidator.Validate(
            Sign(new LicensePayload { Customer = "B店", Expires = DateTime.Today.AddDays(-1) }), PublicPem);

        Assert.False(status.IsValid);
        Assert.True(status.IsExpired);
        Assert.Equal("B店", status.Customer);
        // Expired by one day still reads the customer, and DaysLeft stays 0 rather than -1.
        Assert.Equal(0, status.DaysLeft);
    }

    [Theory]
    [InlineData("")]
    [InlineData("no-dot-here")]
    [InlineData("a.b.c")]
    [InlineData("!!!.AAAA")]
    [InlineData("e30=.!!!")]
    [InlineData("bm90IGpzb24=.AAAA")]
    public void MalformedText_FailsWithoutPayload(string text)
    {
        // Empty text, missing or extra dots and bad encodings all fail with a message and no
        // payload.
        var status = LicenseValidator.Validate(text, PublicPem);

        Assert.False(status.IsValid);
        Assert.False(status.IsExpired);
        Assert.Null(status.Payload);
        Assert.NotEmpty(status.Message);
    }
}
