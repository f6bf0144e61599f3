using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GaltaVan.Profiler.Remote
{
	/// <summary>
	/// The certificate that a host using user name credentials authenticates itself with. Clients
	/// expect the DNS identity "nmpcore" and do not validate the chain, so a self-signed
	/// certificate made once per process serves.
	/// </summary>
	internal static class CertificateProvider
	{
		private static readonly object syncRoot = new object();
		private static X509Certificate2 serviceCertificate;

		public static X509Certificate2 GetServiceCertificate()
		{
			lock (syncRoot)
			{
				if (serviceCertificate == null)
				{
					using (RSA key = RSA.Create(2048))
					{
						CertificateRequest request = new CertificateRequest("CN=nmpcore", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
						using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
						{
							// Exported and read back so that the certificate keeps its private key
							// after the key object is disposed.
							serviceCertificate = new X509Certificate2(certificate.Export(X509ContentType.Pkcs12), (string)null, X509KeyStorageFlags.Exportable);
						}
					}
				}
				return serviceCertificate;
			}
		}
	}
}
