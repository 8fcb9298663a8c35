/*
 * Tests ISignatureValidator.IsCertificateKeyEqual, which compares a file's certificate with a key
 * written as subject|thumbprint. A self-signed RSA certificate, valid from a day ago until a day
 * ahead, is saved as a .cer file and gives the matching key. A changed subject must fail as "not
 * from a trusted source". A file with no certificate must fail as "Unable to validate package
 * signature".
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace lorviNia.LiveUpdate.Tests;

public class SignatureValidatorTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("liveupdate-cert-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private (string File, string Key) WriteCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Publisher, O=Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var file = Path.Combine(_folder, "signer.cer");
        File.WriteAllBytes(file, cert.Export(X509ContentType.Cert));
        // The key looks like "CN=Test Publisher, O=Test|" followed by the 40-hex-digit thumbprint.
        return (file, cert.Subject + "|" + cert.Thumbprint);
    }

    [Fact]
    public void CertificateKeyOfTheSignerMatches()
    {
        var (file, key) = WriteCertificate();

        Assert.True(ISignatureValidator.IsCertificateKeyEqual(file, key, out var error), error);
    }

    [Fact]
    public void OtherKeyOrNoCertificateIsRefused()
    {
        var (file, key) = WriteCertificate();
        var notACertificate = Path.Combine(_folder, "setup.exe");
        File.WriteAllText(notACertificate, "no signature");

        Assert.False(ISignatureValidator.IsCertificateKeyEqual(file, key.Replace("CN=Test", "CN=Other"), out var error));
        Assert.Contains("not from a trusted source", error);
        Assert.False(ISignatureValidator.IsCertificateKeyEqual(notACertificate, key, out error));
        Assert.Contains("Unable to validate package signature", error);
    }
}
