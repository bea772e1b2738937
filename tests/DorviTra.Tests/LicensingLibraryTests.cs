/*
 * Checks the licensing library's rules directly, with no service or licence folder involved.
 * Licences signed by a key pair created in this class are serialized, reread and validated against
 * the current device, and each rule breach is expected to produce a refusal with a specific
 * message. The class also covers activation key formatting and the normalization of customer names
 * and emails. SignForThisDevice builds a valid payload, lets a test change it before signing, and
 * is shared with LicenseServiceTests so that test can sign with an unrelated key.
 */
using System.Security.Cryptography;
using FieldFindings.Licensing;

namespace DorviTra.Tests;

/// <summary>
/// The licence rules, with a key pair made here; the product's own key is never involved.
/// </summary>
public class LicensingLibraryTests
{
    /// <summary>
    /// Created once and shared by every test in the class; TestPublicKey exports its public half in
    /// SubjectPublicKeyInfo form on each access.
    /// </summary>
    private static readonly ECDsa TestKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static byte[] TestPublicKey => TestKey.ExportSubjectPublicKeyInfo();

    internal static SignedLicense SignForThisDevice(ECDsa key, string publicKeyFingerprint, Action<LicensePayload>? change = null)
    {
        var payload = new LicensePayload
        {
            LicenseId = "FFP-0001",
            ActivationId = "FFA-0001",
            CustomerName = "Pat Doe",
            CustomerEmail = "pat@example.com",
            PurchaseReference = "ORDER-1",
            ActivationKeyFingerprint = ActivationKeyUtility.Fingerprint("FFP1" + new string('A', 24)),
            DeviceId = DeviceIdentity.GetDeviceId(),
            IssuedUtc = "2026-01-01T00:00:00Z",
            PublicKeyFingerprint = publicKeyFingerprint
        };
        // Changes are applied before signing, so the signature covers them and only the rule under
        // test is broken.
        change?.Invoke(payload);
        return LicenseCrypto.Sign(payload, key);
    }

    private static SignedLicense SignForThisDevice(Action<LicensePayload>? change = null)
        => SignForThisDevice(TestKey, LicenseCodec.PublicKeyFingerprint(TestPublicKey), change);

    [Fact]
    public void ASignedLicenseValidatesForItsDeviceAfterAFileRoundTrip()
    {
        var file = LicenseCodec.SerializeSignedLicense(SignForThisDevice(p => p.ExpiresUtc = "2099-01-01T00:00:00Z"));
        // Indenting every line changes the file text but not its content, and the reread licence
        // is still expected to validate.
        var reread = LicenseCodec.DeserializeSignedLicense(file.Replace("\n", "\n    "));

        var result = LicenseValidator.Validate(reread, TestPublicKey, DeviceIdentity.GetDeviceId());

        Assert.True(result.IsValid, result.Message);
        Assert.Equal("FFP-0001", result.Payload!.LicenseId);
    }

    [Theory]
    [InlineData("altered", "signature is invalid")]
    [InlineData("other device", "different computer")]
    [InlineData("expired", "has expired")]
    [InlineData("two devices", "single-computer")]
    [InlineData("mixed-case email", "non-normalized")]
    [InlineData("other key fingerprint", "different verification key")]
    [InlineData("next major version", "major version 2")]
    public void ALicenseThatBreaksARuleIsRefused(string breach, string expected)
    {
        var deviceId = DeviceIdentity.GetDeviceId();
        var license = SignForThisDevice(p =>
        {
            switch (breach)
            {
                case "expired": p.ExpiresUtc = "2020-01-01T00:00:00Z"; break;
                case "two devices": p.DeviceLimit = 2; break;
                case "mixed-case email": p.CustomerEmail = "Pat@example.com"; break;
                case "other key fingerprint": p.PublicKeyFingerprint = new string('0', 64); break;
                case "next major version": p.MajorVersion = 2; break;
            }
        });
        // This change comes after signing, so only the signature check can catch it.
        if (breach == "altered") license.Payload.CustomerName = "Someone Else";
        // Validates against a different device identifier instead of changing the payload.
        if (breach == "other device") deviceId = new string('A', 64);

        var result = LicenseValidator.Validate(license, TestPublicKey, deviceId);

        Assert.False(result.IsValid);
        // A refused licence exposes no payload.
        Assert.Null(result.Payload);
        Assert.Contains(expected, result.Message);
    }

    [Fact]
    public void ActivationKeysNormalizeFormatMaskAndFingerprintAlike()
    {
        var key = ActivationKeyUtility.Generate();
        // The prefix FFP1 is followed by six dash-separated groups of four, drawn from A to Z and
        // 2 to 9 without I, O, 0 and 1.
        Assert.Matches("^FFP1(-[A-HJ-NP-Z2-9]{4}){6}$", key);

        // Simulates a hand-typed key that is lower-case, undashed and padded with spaces; each
        // helper must treat it like the generated form.
        var typed = " " + key.Replace("-", "").ToLowerInvariant() + " ";
        Assert.Equal(key.Replace("-", ""), ActivationKeyUtility.Normalize(typed));
        Assert.Equal(key, ActivationKeyUtility.Format(typed));
        // The mask keeps the prefix and the last four characters.
        Assert.Equal("FFP1-••••-••••-••••-••••-••••-" + key[^4..], ActivationKeyUtility.Mask(typed));
        Assert.Equal(ActivationKeyUtility.Fingerprint(key), ActivationKeyUtility.Fingerprint(typed));
        Assert.True(ActivationKeyUtility.FixedTimeFingerprintEquals(typed, ActivationKeyUtility.Fingerprint(key)));
        Assert.False(ActivationKeyUtility.FixedTimeFingerprintEquals(typed, new string('0', 64)));
        // A string that is not a key compares as unequal instead of throwing.
        Assert.False(ActivationKeyUtility.FixedTimeFingerprintEquals("not a key", ActivationKeyUtility.Fingerprint(key)));
    }

    /// <summary>
    /// Covers a wrong prefix, a key one character too short, and a character outside the key
    /// alphabet.
    /// </summary>
    [Theory]
    [InlineData("FFP2AAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("FFP1AAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("FFP1AAAAAAAAAAAAAAAAAAAAAAA0")]
    public void AMalformedActivationKeyIsRefused(string key)
        => Assert.Throws<InvalidDataException>(() => ActivationKeyUtility.Normalize(key));

    [Fact]
    public void EmailsAndNamesAreNormalized()
    {
        Assert.Equal("buyer@example.com", IdentityNormalization.NormalizeEmail("  Buyer@Example.COM "));
        Assert.Equal("Jo Smith", IdentityNormalization.NormalizeName("  Jo   Smith "));
        // Blank text, a missing @ and a display-name form are all refused.
        foreach (var bad in new[] { " ", "buyer", "Buyer <buyer@example.com>" })
            Assert.Throws<InvalidDataException>(() => IdentityNormalization.NormalizeEmail(bad));
    }
}
