/*
 * Encrypts and decrypts UTF-8 text as Base64 with a certificate's RSA key, using PKCS#1 v1.5
 * padding. The certificate overloads do the work. The thumbprint overloads find the certificate in
 * a store, call them with the first match and dispose of every certificate they found; encryption
 * also prints its result to the console.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AI.Enterprise.Utilities.Certificates
{
	public static class CertificateCryptoHelper
	{
		public static string DecryptString(X509Certificate2 certificate, string value)
		{
			if (certificate == null)
				throw new ArgumentNullException(nameof(certificate));

			// Null and empty text are both rejected, so an empty string cannot round-trip.
			if (string.IsNullOrEmpty(value))
				throw new ArgumentNullException(nameof(value));

			// Decryption needs the private key, while EncryptString needs only the public key.
			if (!certificate.HasPrivateKey)
				throw new Exception("Certificate does not contain a private key for decryption");

			using var rsa = certificate.GetRSAPrivateKey();
			var data = Convert.FromBase64String(value);
			var decrypted = rsa.Decrypt(data, RSAEncryptionPadding.Pkcs1);
			return Encoding.UTF8.GetString(decrypted);
		}

		public static string EncryptString(X509Certificate2 certificate, string value)
		{
			if (certificate == null)
				throw new ArgumentNullException(nameof(certificate));

			if (string.IsNullOrEmpty(value))
				throw new ArgumentNullException(nameof(value));

			using var rsa = certificate.GetRSAPublicKey();
			var data = Encoding.UTF8.GetBytes(value);
			return Convert.ToBase64String(rsa.Encrypt(data, RSAEncryptionPadding.Pkcs1));
		}

		public static string EncryptString(string value, string thumbprint, StoreLocation location, StoreName storeName)
		{
			using var store = new X509Store(storeName, location);
			store.Open(OpenFlags.ReadOnly);

			// validOnly is false, so expired or untrusted certificates also match the thumbprint.
			var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
			store.Close();

			if (certCollection.Count == 0)
				throw new Exception("No certificate found with config subject");

			var encrypted = EncryptString(certCollection[0], value);

			Console.WriteLine(encrypted);
			// All found certificates are disposed of after use; the returned string does not
			// depend on them.
			foreach (var cert in certCollection)
			{
				cert.Dispose();
			}

			return encrypted;
		}
		
		public static string DecryptString(string value, string thumbprint, StoreLocation location, StoreName storeName)
		{
			using var store = new X509Store(storeName, location);
			store.Open(OpenFlags.ReadOnly);

			var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
			store.Close();

			if (certCollection.Count == 0)
				throw new Exception("No certificate found with config subject");

			var decrypted = DecryptString(certCollection[0], value);

			foreach (var cert in certCollection)
			{
				cert.Dispose();
			}

			return decrypted;
		}
	}
}
