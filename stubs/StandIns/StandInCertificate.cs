// Stand-in for the community web API's TLS certificate, for this machine: a self-signed certificate
// for 127.0.0.1 that the launcher trusts when started with SSL_CERT_FILE=<its PEM>.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace StandIns;

public static class StandInCertificate
{
    /// <summary>
    /// Makes a certificate for IP 127.0.0.1 and DNS localhost (serverAuth) and writes its PEM to
    /// pemPath when one is given.
    /// </summary>
    public static X509Certificate2 Create(string? pemPath = null)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Reloaded from PFX so that Kestrel gets a certificate with a usable private key.
        var cert = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

        if (pemPath != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pemPath))!);
            File.WriteAllText(pemPath, cert.ExportCertificatePem() + "\n");
        }

        return cert;
    }
}
