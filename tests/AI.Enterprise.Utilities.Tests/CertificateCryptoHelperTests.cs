/*
 * Encrypting and decrypting text with a certificate, given directly or found by thumbprint.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using AI.Enterprise.Utilities.Certificates;
using Xunit;

namespace AI.Enterprise.Utilities.Tests
{
	/// <summary>
	/// Tests both overloads: certificate-first, which takes the certificate and then the text, and
	/// text-first, which looks the certificate up by thumbprint in a store.
	/// </summary>
	public class CertificateCryptoHelperTests
	{
		[Fact]
		public void EncryptThenDecrypt_WithCertificate_RoundTrips()
		{
			using var certificate = TestCertificates.Create("CN=Crypto Test");

			// The certificate from Create is self-signed and carries its private key, so one
			// object can both encrypt and decrypt.
			var encrypted = CertificateCryptoHelper.EncryptString(certificate, "secret text");

			// This only shows that the output differs from the input. The decrypt check below
			// shows that the two calls are inverses.
			Assert.NotEqual("secret text", encrypted);
			Assert.Equal("secret text", CertificateCryptoHelper.DecryptString(certificate, encrypted));
		}

		[Fact]
		public void EncryptThenDecrypt_ByThumbprint_RoundTripsThroughStore()
		{
			// StoreEntry puts the certificate into CurrentUser/My so that the thumbprint lookup
			// can find it, and takes it out again on dispose.
			using var entry = new StoreEntry(StoreName.My, TestCertificates.Create("CN=Crypto Store Test"));
			var thumbprint = entry.Certificate.Thumbprint;

			var encrypted = CertificateCryptoHelper.EncryptString("secret text", thumbprint, StoreLocation.CurrentUser, StoreName.My);
			var output = new StringWriter();
			var console = Console.Out;
			// Output is captured only around the decrypt, to prove the plaintext is never written
			// to the console. The finally block restores the console even if the assert fails.
			Console.SetOut(output);

			try
			{
				Assert.Equal("secret text", CertificateCryptoHelper.DecryptString(encrypted, thumbprint, StoreLocation.CurrentUser, StoreName.My));
			}
			finally
			{
				Console.SetOut(console);
			}

			Assert.DoesNotContain("secret text", output.ToString());
		}

		[Fact]
		public void Decrypt_WithoutPrivateKeyOrUnknownThumbprint_Throws()
		{
			using var certificate = TestCertificates.Create("CN=Crypto Public Test");
			// Loading from RawData gives a copy that has only the public key. Encryption still
			// works with it, but decryption must throw an error that mentions the private key.
			using var publicOnly = X509CertificateLoader.LoadCertificate(certificate.RawData);
			var encrypted = CertificateCryptoHelper.EncryptString(publicOnly, "secret text");

			var noKey = Assert.Throws<Exception>(() => CertificateCryptoHelper.DecryptString(publicOnly, encrypted));
			Assert.Contains("private key", noKey.Message);
			// "00" matches no certificate, so the call throws a plain Exception with exactly this
			// message.
			var notFound = Assert.Throws<Exception>(() => CertificateCryptoHelper.DecryptString(encrypted, "00", StoreLocation.CurrentUser, StoreName.My));
			Assert.Equal("No certificate found with config subject", notFound.Message);
			// Empty text is rejected with ArgumentNullException rather than being encrypted.
			Assert.Throws<ArgumentNullException>(() => CertificateCryptoHelper.EncryptString(publicOnly, ""));
		}
	}
}
