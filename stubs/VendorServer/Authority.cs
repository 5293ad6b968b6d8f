/*
 * Stand-in part: the stand-in vendor server's own certificate authority. It makes a fresh P-256 CA
 * on start, writes its certificate as PEM (the file SSL_CERT_FILE names for the app), and issues a
 * server certificate per host name the proxy is asked to CONNECT to.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MagicLumix.Stubs;

sealed class Authority
{
	readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
	readonly X509Certificate2 ca;
	readonly ConcurrentDictionary<string, X509Certificate2> issued = new(StringComparer.OrdinalIgnoreCase);

	public Authority(string pemPath)
	{
		var request = new CertificateRequest("CN=Magic Lumix vendor stand-in CA, O=Stand-in", key, HashAlgorithmName.SHA256);
		request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
		request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
		request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
		var now = DateTimeOffset.UtcNow;
		ca = request.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
		var folder = Path.GetDirectoryName(Path.GetFullPath(pemPath));
		if (folder != null) Directory.CreateDirectory(folder);
		File.WriteAllText(pemPath, ca.ExportCertificatePem() + "\n");
	}

	public X509Certificate2 For(string host) => issued.GetOrAdd(host.ToLowerInvariant(), Issue);

	X509Certificate2 Issue(string host)
	{
		using var hostKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		var request = new CertificateRequest("CN=" + host, hostKey, HashAlgorithmName.SHA256);
		var names = new SubjectAlternativeNameBuilder(); names.AddDnsName(host);
		request.CertificateExtensions.Add(names.Build());
		request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
		request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
		request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
		request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
		var serial = RandomNumberGenerator.GetBytes(16); serial[0] &= 0x7f;
		using var cert = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), ca.NotAfter.AddHours(-1), serial);
		using var withKey = cert.CopyWithPrivateKey(hostKey);
		// A PKCS#12 round trip gives a certificate whose key SslStream can use on every platform.
		return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
	}
}
