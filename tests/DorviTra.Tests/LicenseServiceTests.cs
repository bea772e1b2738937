/*
 * Exercises LicenseService inside the temporary home and environment that IsolatedTest sets up:
 * the status with no licence, writing an activation request, refusing forged or damaged licence
 * files, and the online activation and deactivation paths. Each failure case also checks that no
 * licence file was left installed. The online tests steer the service through the
 * FIELDFINDINGS_ACTIVATION_URL variable, which IsolatedTest clears before every test.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using DorviTra.Services;
using FieldFindings.LicenseServer;
using FieldFindings.Licensing;

namespace DorviTra.Tests;

public class LicenseServiceTests : IsolatedTest
{
    /// <summary>
    /// A fixed fingerprint written into the forged licence below, so that the refusal is expected
    /// to come from the signature check.
    /// </summary>
    private const string ProductKeyFingerprint = "860012CFE61F803060B553971166E43B2F486E8AA061EA9ECB83516D88F62699";

    [Fact]
    public void WithNoLicenseInstalledTheProgramIsNotActivated()
    {
        var status = LicenseService.Refresh();

        Assert.False(status.IsValid);
        Assert.Contains("has not been activated", status.Message);
        // The path follows the FIELDFINDINGS_LICENSE_ROOT folder that IsolatedTest points into the
        // temporary home.
        Assert.Equal(Path.Combine(Home, "Licensing", "FieldFindings.license"), status.LicenseFilePath);
        Assert.Equal(DeviceIdentity.GetDeviceId(), status.DeviceId);
    }

    [Fact]
    public void AnActivationRequestHoldsTheNormalizedEmailAndTheKeyFingerprintButNeverTheKey()
    {
        var key = ActivationKeyUtility.Generate();

        // The name and email carry extra spacing and mixed case, and the request is expected to
        // hold them collapsed, trimmed and, for the email, lower-cased.
        var path = LicenseService.CreateActivationRequest(" Pat  Doe ", "Harbor Risk", " Pat@Example.COM ", key, Path.Combine(Home, "out", "request.json"));

        var text = File.ReadAllText(path);
        var request = LicenseCodec.DeserializeActivationRequest(text);
        Assert.Equal(("Pat Doe", "pat@example.com", ActivationKeyUtility.Fingerprint(key), DeviceIdentity.GetDeviceId()),
            (request.CustomerName, request.CustomerEmail, request.ActivationKeyFingerprint, request.DeviceId));
        Assert.DoesNotContain(key, text);
        // The key must be absent both as generated, with dashes, and in its undashed form.
        Assert.DoesNotContain(key.Replace("-", ""), text);
        // A blank name is refused, and the separate output path keeps this call away from the file
        // read above.
        Assert.Throws<InvalidDataException>(() => LicenseService.CreateActivationRequest(" ", "", "pat@example.com", key, path + ".2"));
    }

    [Fact]
    public void ALicenseSignedWithAnotherKeyIsRefusedAndNothingIsInstalled()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = Path.Combine(Home, "forged.license");
        File.WriteAllText(forged, LicenseCodec.SerializeSignedLicense(
            LicensingLibraryTests.SignForThisDevice(otherKey, ProductKeyFingerprint)));

        var error = Assert.Throws<InvalidDataException>(() => LicenseService.ImportLicense(forged));

        Assert.Contains("signature is invalid", error.Message);
        // The refused import must leave no installed licence, so a later Refresh still reads as
        // not activated.
        Assert.False(File.Exists(LicenseService.LicenseFile));
        Assert.False(LicenseService.Refresh().IsValid);
    }

    [Fact]
    public void ADamagedInstalledLicenseReadsAsNotActivated()
    {
        Directory.CreateDirectory(LicenseService.LicenseRoot);
        File.WriteAllText(LicenseService.LicenseFile, "{ damaged");

        var status = LicenseService.Refresh();

        Assert.False(status.IsValid);
        Assert.StartsWith("The installed license could not be read", status.Message);
    }

    [Fact]
    public async Task DeactivationNeedsAValidInstalledLicense()
    {
        // The fresh home holds no licence, so deactivation is expected to fail with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LicenseService.DeactivateOnlineAsync(ActivationKeyUtility.Generate(), "pat@example.com"));
    }

    [Fact]
    public async Task ARefusalFromTheActivationServiceReachesTheCallerAndInstallsNothing()
    {
        // Binding to port 0 lets the system pick a free loopback port, which is then released so
        // the refusing server can listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var server = new RefusingActivationServer(address);
        Environment.SetEnvironmentVariable("FIELDFINDINGS_ACTIVATION_URL", address);

        // A plain-HTTP loopback address is expected to count as configured, unlike the plain-HTTP
        // public address in the theory below.
        Assert.True(LicenseService.IsOnlineActivationConfigured);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            LicenseService.ActivateOnlineAsync(ActivationKeyUtility.Generate(), "pat@example.com"));

        // The server's refusal text must reach the caller unchanged.
        Assert.Equal(RefusingActivationServer.ActivationRefused, error.Message);
        Assert.False(File.Exists(LicenseService.LicenseFile));
    }

    [Theory]
    [InlineData("http://activation.example.com/", "must use HTTPS")]
    [InlineData("https://activation.invalid/", "not configured")]
    public async Task AnActivationAddressThatIsNotSecureOrNotConfiguredIsRefusedBeforeSending(string address, string expected)
    {
        Environment.SetEnvironmentVariable("FIELDFINDINGS_ACTIVATION_URL", address);

        Assert.False(LicenseService.IsOnlineActivationConfigured);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LicenseService.ActivateOnlineAsync(ActivationKeyUtility.Generate(), "pat@example.com"));

        Assert.Contains(expected, error.Message);
    }
}
