/*
 * Loading certificates from files named by environment variables. Each test sets the variables it
 * needs and clears them after.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AI.Enterprise.Utilities.Certificates;
using AI.Enterprise.Utilities.Exceptions;
using Xunit;

namespace AI.Enterprise.Utilities.Tests
{
	/// <summary>
	/// xUnit makes a new instance for each test and disposes it afterwards. Each test therefore
	/// gets its own temp directory and certificate, and starts with every variable below cleared.
	/// </summary>
	public class CertificateEnvironmentTests : IDisposable
	{
		/// <summary>
		/// Lists every variable any test here sets. The environment is shared by the whole process,
		/// so Dispose clears each one to stop a value leaking into the next test.
		/// </summary>
		private static readonly string[] Variables =
		{
			"SSL_CERT_PATH", "SSL_PRIVATE_KEY_PATH", "SSL_CERT_PASSWORD", "ENC_CERT_PATH", "ENC_PRIVATE_KEY_PATH",
			"INTERNAL_CERT_PATH", "VAULT_CLIENT_CERT_PATH", "VAULT_CLIENT_CERT_PASSWORD"
		};

		/// <summary>
		/// CreateTempSubdirectory makes a new, uniquely named directory for each test instance.
		/// </summary>
		private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
		/// <summary>
		/// A self-signed certificate with its private key. It is the source for both the PEM files
		/// and the PFX file.
		/// </summary>
		private readonly X509Certificate2 _certificate = TestCertificates.Create("CN=Environment Test");

		public void Dispose()
		{
			foreach (var variable in Variables)
				Environment.SetEnvironmentVariable(variable, null);
			_certificate.Dispose();
			// The recursive delete removes every file that Write or the PFX test put in the
			// directory.
			Directory.Delete(_directory, true);
		}

		/// <summary>
		/// Returns the full path so that it can be placed straight into an environment variable.
		/// </summary>
		private string Write(string fileName, string text)
		{
			var path = Path.Combine(_directory, fileName);
			File.WriteAllText(path, text);
			return path;
		}

		private string PrivateKeyPem()
		{
			// GetRSAPrivateKey returns a new key object, which is disposed here. The key is
			// exported as unencrypted PKCS#8 PEM.
			using var rsa = _certificate.GetRSAPrivateKey();
			return rsa.ExportPkcs8PrivateKeyPem();
		}

		[Fact]
		public void LoadVaultClientCertificate_OpensPfxWithPassword_AndPrintsItMasked()
		{
			var pfxPath = Path.Combine(_directory, "vault.pfx");
			// A PFX protected by the password holds both the certificate and its private key.
			File.WriteAllBytes(pfxPath, _certificate.Export(X509ContentType.Pfx, "secret"));
			Environment.SetEnvironmentVariable("VAULT_CLIENT_CERT_PATH", pfxPath);
			Environment.SetEnvironmentVariable("VAULT_CLIENT_CERT_PASSWORD", "secret");
			var output = new StringWriter();
			var console = Console.Out;
			// The console is captured to check how the password variable is reported.
			Console.SetOut(output);

			try
			{
				using var loaded = CertificateHelper.LoadVaultClientCertificate();
				Assert.True(loaded.HasPrivateKey);
			}
			finally
			{
				Console.SetOut(console);
			}

			// The password must be echoed only as asterisks, never as its value.
			Assert.Contains("Loaded ENV VARIABLE 'VAULT_CLIENT_CERT_PASSWORD': *****", output.ToString());
		}

		[Fact]
		public void LoadInternalCertificate_ReadsKeyFromSamePem()
		{
			// A single file holds the certificate PEM followed by the key PEM. No key-path
			// variable is set, so the loader must find the key in the same file.
			Environment.SetEnvironmentVariable("INTERNAL_CERT_PATH", Write("internal.pem", _certificate.ExportCertificatePem() + "\n" + PrivateKeyPem()));

			using var loaded = CertificateHelper.LoadInternalCertificate();

			Assert.True(loaded.HasPrivateKey);
		}

		[Fact]
		public void LoadEncryptionCertificate_ReadsSeparateKeyFile()
		{
			Environment.SetEnvironmentVariable("ENC_CERT_PATH", Write("encryption.pem", _certificate.ExportCertificatePem()));
			Environment.SetEnvironmentVariable("ENC_PRIVATE_KEY_PATH", Write("encryption.key", PrivateKeyPem()));

			using var loaded = CertificateHelper.LoadEncryptionCertificate();

			Assert.True(loaded.HasPrivateKey);
		}

		[Fact]
		public void LoadSslCertificate_DecryptsKeyWithPassword()
		{
			using var rsa = _certificate.GetRSAPrivateKey();
			// The key is exported as encrypted PKCS#8, using AES-256-CBC with SHA-256 and 1000
			// iterations. The loader can read it only by using SSL_CERT_PASSWORD.
			var encryptedKey = rsa.ExportEncryptedPkcs8PrivateKeyPem("secret",
				new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000));
			Environment.SetEnvironmentVariable("SSL_CERT_PATH", Write("ssl.pem", _certificate.ExportCertificatePem()));
			Environment.SetEnvironmentVariable("SSL_PRIVATE_KEY_PATH", Write("ssl.key", encryptedKey));
			Environment.SetEnvironmentVariable("SSL_CERT_PASSWORD", "secret");

			using var loaded = CertificateHelper.LoadSslCertificate();

			Assert.True(loaded.HasPrivateKey);
		}

		/// <summary>
		/// The three cases are a certificate file that does not exist, an existing file with a .crt
		/// name, and an existing .pem file whose key file is missing.
		/// </summary>
		[Theory]
		[InlineData("absent.pem", null)]
		[InlineData("certificate.crt", null)]
		[InlineData("certificate.pem", "absent.key")]
		public void LoadEncryptionCertificate_MissingFileFormatOrKey_Throws(string certificateFile, string keyFile)
		{
			Write("certificate.crt", _certificate.ExportCertificatePem());
			Write("certificate.pem", _certificate.ExportCertificatePem());
			Environment.SetEnvironmentVariable("ENC_CERT_PATH", Path.Combine(_directory, certificateFile));
			// A null key file unsets the variable, so only the certificate path is given.
			Environment.SetEnvironmentVariable("ENC_PRIVATE_KEY_PATH", keyFile == null ? null : Path.Combine(_directory, keyFile));

			var exception = Assert.Throws<CertificateLoadException>(() => CertificateHelper.LoadEncryptionCertificate());

			// The message must name the file at fault: the key file when one is given, otherwise
			// the certificate file.
			Assert.Contains(keyFile ?? certificateFile, exception.Message);
		}
	}
}
