/*
 * Test helpers: makes RSA certificates with CertificateRequest, and adds one to a CurrentUser store
 * for the length of a test. Tests share the user's stores and the process environment, so they run
 * one at a time.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AI.Enterprise.Utilities.Tests
{
	internal static class TestCertificates
	{
		/// <summary>
		/// These are constants, so they can be used in InlineData attributes.
		/// </summary>
		public const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";
		public const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";

		public static X509Certificate2 Create(string subject, X509Certificate2 issuer = null,
			DateTimeOffset? notAfter = null, string enhancedKeyUsage = null, bool authority = false)
		{
			// The key is disposed when the method returns. CreateSelfSigned and CopyWithPrivateKey
			// each give a certificate that carries the private key.
			using var rsa = RSA.Create(2048);
			var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			if (authority)
				request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
			if (enhancedKeyUsage != null)
				request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(enhancedKeyUsage) }, false));

			var notBefore = DateTimeOffset.Now.AddDays(-2);
			// An explicit notAfter wins. Otherwise a leaf ends one day before its issuer, because
			// Create rejects a child that outlives its issuer. For example, an authority ending in
			// 30 days gives a leaf ending in 29. A self-signed certificate ends in 30 days.
			var end = notAfter ?? issuer?.NotAfter.AddDays(-1) ?? DateTimeOffset.Now.AddDays(30);
			if (issuer == null)
				return request.CreateSelfSigned(notBefore, end);

			// Create signs with the issuer's private key and returns a certificate with no private
			// key. A Guid supplies a 16-byte serial number.
			using var certificate = request.Create(issuer, notBefore, end, Guid.NewGuid().ToByteArray());
			return certificate.CopyWithPrivateKey(rsa);
		}
	}

	/// <summary>
	/// Adds a certificate to a CurrentUser store when built and removes it on Dispose. It does not
	/// dispose the certificate.
	/// </summary>
	internal sealed class StoreEntry : IDisposable
	{
		private readonly StoreName _storeName;
		public X509Certificate2 Certificate { get; }

		public StoreEntry(StoreName storeName, X509Certificate2 certificate)
		{
			_storeName = storeName;
			Certificate = certificate;
			using var store = new X509Store(storeName, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
		}

		public void Dispose()
		{
			Remove(_storeName, Certificate);
		}

		public static void Remove(StoreName storeName, X509Certificate2 certificate)
		{
			using var store = new X509Store(storeName, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			// Static, so a test can clean up a certificate that it added some other way.
			store.Remove(certificate);
		}
	}
}
