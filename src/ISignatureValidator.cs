/*
 * Checks that the certificate in a signed file matches an expected key, built as the certificate
 * subject and thumbprint joined by a bar. Any exception while reading the certificate returns
 * false with a message.
 */
using System.Security.Cryptography.X509Certificates;

namespace lorviNia.LiveUpdate;

public interface ISignatureValidator
{
    public static bool IsCertificateKeyEqual(string filePath, string certificateKey, out string? errorMessage)
    {
        try
        {
            var cert = X509Certificate.CreateFromSignedFile(filePath);
            var cert2 = new X509Certificate2(cert);
            var certSubject = cert2.Subject;
            var certThumbprint = cert2.Thumbprint;

            // For subject CN=A and thumbprint AB12 the key is CN=A|AB12, and the comparison is
            // exact and case-sensitive.
            var actualCertKey = certSubject + "|" + certThumbprint;
            errorMessage = string.Empty;

            var sucess = actualCertKey == certificateKey;
            if (!sucess) errorMessage =
                $"The certificate is not from a trusted source. Source: {cert.Subject} .Aborting...";

            return sucess;
        }
        catch (Exception e)
        {
            errorMessage = "Unable to validate package signature. Ex: " + e.Message;
        }

        return false;
    }
}
