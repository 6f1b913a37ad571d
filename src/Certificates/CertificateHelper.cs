/*
 * Loads, finds, adds and removes X509 certificates. LoadFromStore opens the store read-only,
 * closes it before filtering, and disposes of every found certificate except the one it returns.
 * The four Load…Certificate methods read file paths and passwords from fixed environment variable
 * names through LoadCertificateFromEnvironment, which accepts .pfx or .pem files.
 * GetEnvironmentVariable prints each variable the first time it is read and masks passwords.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AI.Enterprise.Utilities.Exceptions;

namespace AI.Enterprise.Utilities.Certificates
{
	public static class CertificateHelper
	{
		private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";
		private const string SslCertificateEnvironment = "SSL_CERT_PATH";
		private const string SslPrivateKeyEnvironment = "SSL_PRIVATE_KEY_PATH";
		private const string SslCertificatePasswordEnvironment = "SSL_CERT_PASSWORD";
		private const string EncryptionCertificateEnvironment = "ENC_CERT_PATH";
		private const string EncryptionPrivateKeyEnvironment = "ENC_PRIVATE_KEY_PATH";
		private const string InternalCertificateEnvironment = "INTERNAL_CERT_PATH";
		private const string InternalCertificatePasswordEnvironment = "INTERNAL_CERT_PASSWORD";
		private const string VaultClientCertificateEnvironment = "VAULT_CLIENT_CERT_PATH";
		private const string VaultClientPrivateKeyEnvironment = "VAULT_CLIENT_PRIVATE_KEY_PATH";
		private const string VaultClientCertificatePasswordEnvironment = "VAULT_CLIENT_CERT_PASSWORD";
		private const string EnvironmentSensitiveValue = "*****";

		/// <summary>
		/// Names of environment variables already printed. Only the key is checked; the stored flag
		/// is never read.
		/// </summary>
		private static readonly ConcurrentDictionary<string, bool> _envVariablesToOutput = new ();

		public static X509Certificate2 LoadFromStore(StoreName storeName,
			StoreLocation storeLocation,
			bool allowInvalid,
			string thumbprint,
			bool forServerAuth = false)
		{
			if (string.IsNullOrWhiteSpace(thumbprint))
			{
				throw new CertificateLoadException();
			}

			using var store = new X509Store(storeName, storeLocation);
			X509Certificate2Collection certificates = null;
			X509Certificate2 cert = null;
			try
			{
				store.Open(OpenFlags.ReadOnly);
				certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, !allowInvalid);
				store.Close();

				if (certificates.Count == 0)
				{
					throw new CertificateLoadException("No certificate found with config subject");
				}

				var certs = certificates.OfType<X509Certificate2>();
				if (forServerAuth)
				{
					// Keeps only certificates whose key usage allows server authentication. This
					// can leave none, and the method then returns null.
					certs = certs.Where(IsCertificateAllowedForServerAuth);
				}

				// Among several matches, the one with the latest NotAfter wins, for example a
				// renewed certificate over the one it replaces.
				cert = certs.OrderByDescending(certificate => certificate.NotAfter)
					.FirstOrDefault();

				return cert;
			}
			finally
			{
				// Runs on both return and throw. The returned certificate stays alive and becomes
				// the caller's to dispose of.
				DisposeCertificates(certificates, cert);
			}
		}

		public static X509Certificate2 LoadSslCertificate()
		{
			return LoadCertificateFromEnvironment(SslCertificateEnvironment, SslCertificatePasswordEnvironment, SslPrivateKeyEnvironment);
		}

		public static X509Certificate2 LoadEncryptionCertificate()
		{
			// No password variable is read here, so a PEM always goes through CreateFromPemFile
			// and a PFX is opened with a null password.
			return LoadCertificateFromEnvironment(EncryptionCertificateEnvironment, null, EncryptionPrivateKeyEnvironment);
		}

		public static X509Certificate2 LoadInternalCertificate()
		{
			return LoadCertificateFromEnvironment(InternalCertificateEnvironment, InternalCertificatePasswordEnvironment);
		}
		
		public static X509Certificate2 LoadVaultClientCertificate()
		{
			return LoadCertificateFromEnvironment(VaultClientCertificateEnvironment, VaultClientCertificatePasswordEnvironment, VaultClientPrivateKeyEnvironment);
		}


		/// <summary>
		/// Matches by full subject distinguished name and includes invalid certificates. The caller
		/// owns the returned certificates.
		/// </summary>
		public static IEnumerable<X509Certificate2> FoundCertificatesBySubjectName(StoreName storeName, StoreLocation storeLocation, string name)
		{
			using var store = new X509Store(storeName, storeLocation);
			store.Open(OpenFlags.ReadOnly);
			var findCollection = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, name, false);
			store.Close();

			return findCollection.OfType<X509Certificate2>();
		}

		public static void RemoveCertificates(StoreName storeName,
			StoreLocation storeLocation, IEnumerable<X509Certificate2> certificates,
			Action<X509Certificate2> onRemoveCertificateAction = null,
			Action<Exception> onErrorAction = null)
		{
			using var store = new X509Store(storeName, storeLocation);
			try
			{
				store.Open(OpenFlags.ReadWrite);

				// Certificates removed before an exception stay removed and the rest are skipped.
				// The exception goes only to onErrorAction and is dropped when that is null.
				foreach (var cert in certificates)
				{
					store.Remove(cert);
					onRemoveCertificateAction?.Invoke(cert);
				}
			}
			catch (Exception exception)
			{
				onErrorAction?.Invoke(exception);
			}
			finally
			{
				store.Close();
			}
		}

		public static void AddCertificateToStore(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
		{
			using var store = new X509Store(storeName, storeLocation);
			store.Open(OpenFlags.ReadWrite);
			store.Add(cert);
			store.Close();
		}

		public static X509Certificate2 GetRootCertificate(X509Chain chain)
		{
			// The chain's last element is the top certificate reached. PartialChain on it means no
			// root was found, so null is returned.
			var rootCert = chain.ChainElements[chain.ChainElements.Count - 1];

			foreach (var status in rootCert.ChainElementStatus)
			{
				if (status.Status == X509ChainStatusFlags.PartialChain)
					return null;
			}

			return rootCert.Certificate;
		}

		public static X509Certificate2 GetRootCertificate(X509Certificate2 certificate)
		{
			var certificateChain = X509Chain.Create();
			// The result of Build is ignored, so an untrusted chain still yields its root unless
			// the chain is partial.
			certificateChain.Build(certificate);
			return GetRootCertificate(certificateChain);
		}

		public static X509Certificate2 ConstructFromBase64(string base64String, string password = null)
		{
			// Returns null for empty input and for any decode or load failure, including a wrong
			// password. The password is used only when it is non-empty.
			if (string.IsNullOrEmpty(base64String))
				return null;

			try
			{
				var byteArray = Convert.FromBase64String(base64String);

				return string.IsNullOrEmpty(password)
					? new X509Certificate2(byteArray)
					: new X509Certificate2(byteArray, password);
			}
			catch
			{
				return null;
			}
		}

		private static bool IsCertificateAllowedForServerAuth(X509Certificate2 certificate)
		{
			var usages = new List<OidCollection>();
			foreach (var extension in certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>())
			{
				var enhancedKeyUsages = extension.EnhancedKeyUsages;
				usages.Add(enhancedKeyUsages);

				foreach (var usage in enhancedKeyUsages)
				{
					if (usage.Value.Equals(ServerAuthenticationOid, StringComparison.Ordinal))
					{
						return true;
					}
				}
			}

			// Certificates with no key usage extension are allowed. One that has the extension but
			// lacks the server OID, such as a client-auth-only certificate, returns false.
			return !usages.Any();
		}

		private static void DisposeCertificates(X509Certificate2Collection certificates, X509Certificate2 except)
		{
			if (certificates == null)
			{
				return;
			}

			foreach (var certificate in certificates)
			{
				if (!certificate.Equals(except))
				{
					certificate.Dispose();
				}
			}
		}

		private static X509Certificate2 LoadCertificateFromEnvironment(string envPath, string envPassword = null, string envPrivateKeyPath = null)
		{
			var certificatePath = GetEnvironmentVariable(envPath);
			// The password is read as sensitive, so it prints masked. A null variable name gives a
			// null password.
			var password = GetEnvironmentVariable(envPassword, true);
			var privateKeyPath = GetEnvironmentVariable(envPrivateKeyPath);

			// A missing variable yields a null path, which File.Exists treats as absent, so this
			// throws too.
			if (!File.Exists(certificatePath))
				throw new CertificateLoadException($"Failed to load certificate: {certificatePath}. File doesn't exist");

			// The extension check is case-sensitive, so a file ending in .PFX falls through to the
			// unsupported-format error.
			if (Path.GetExtension(certificatePath) == ".pfx")
			{
				return new X509Certificate2(certificatePath, password);
			}

			if (Path.GetExtension(certificatePath) != ".pem")
				throw new CertificateLoadException($"Failed to load certificate: {certificatePath}. Unsupported format");
			
			if (privateKeyPath != null && !File.Exists(privateKeyPath))
				throw new CertificateLoadException($"Failed to load private key: {privateKeyPath}. File doesn't exist");

			// With a null key path, the key is read from the certificate file itself. An empty
			// password picks the unencrypted PEM reader.
			return string.IsNullOrEmpty(password) 
				? X509Certificate2.CreateFromPemFile(certificatePath, privateKeyPath) 
				: X509Certificate2.CreateFromEncryptedPemFile(certificatePath, password, privateKeyPath);
		}

		private static string GetEnvironmentVariable(string variable, bool sensitive = false)
		{
			var value = !string.IsNullOrEmpty(variable) ? Environment.GetEnvironmentVariable(variable) : null;

			if (string.IsNullOrEmpty(value))
			{
				value = null;
			}

			// Only the first lookup of each name prints; later lookups return the value without
			// printing.
			if (string.IsNullOrEmpty(variable) || _envVariablesToOutput.ContainsKey(variable))
			{
				return value;
			}

			_envVariablesToOutput.TryAdd(variable, sensitive);
		
			var outputValue = !sensitive ? value : EnvironmentSensitiveValue;
			Console.WriteLine("Loaded ENV VARIABLE '" + variable + "': " + outputValue);
			
			return value;
		}
	}
}
