/*
 * Validating certificate files and objects through ICertificateValidator.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using AI.Enterprise.Utilities.Certificates;
using Xunit;

namespace AI.Enterprise.Utilities.Tests
{
	public class CertificateValidatorTests
	{
		/// <summary>
		/// Held as the interface, so both Validate overloads are exercised through it.
		/// </summary>
		private readonly ICertificateValidator _validator = new CertificateValidator();

		[Fact]
		public void Validate_File_ReportsMissingAndExpired()
		{
			// notBefore is two days back, so expiring yesterday still leaves a valid range that
			// has already ended.
			using var expired = TestCertificates.Create("CN=Expired Test", notAfter: DateTimeOffset.Now.AddDays(-1));
			// GetTempFileName creates an empty file, which is then overwritten with the PFX.
			var path = Path.GetTempFileName();
			File.WriteAllBytes(path, expired.Export(X509ContentType.Pfx, "secret"));

			try
			{
				// A path that does not exist gives FileNotFound, whatever the password.
				Assert.Equal(ValidationErrorType.FileNotFound, _validator.Validate(path + ".missing", "secret").ErrorType);
				var result = _validator.Validate(path, "secret");
				Assert.False(result.IsValid);
				// Expiry is reported as Expired, not as the general Invalid.
				Assert.Equal(ValidationErrorType.Expired, result.ErrorType);
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void Validate_UntrustedSelfSigned_IsInvalid()
		{
			using var certificate = TestCertificates.Create("CN=Untrusted Test");

			// A self-signed certificate that is not in a Root store gives Invalid.
			Assert.Equal(ValidationErrorType.Invalid, _validator.Validate(certificate).ErrorType);
		}

		[Fact]
		public void Validate_LeafOfTrustedRoot_IsValid()
		{
			using var authority = TestCertificates.Create("CN=Trusted Test CA", authority: true);
			using var leaf = TestCertificates.Create("CN=Trusted Test Leaf", authority);
			// Only a copy with the public key goes into CurrentUser/Root. It is removed when the
			// test ends.
			using var root = new StoreEntry(StoreName.Root, X509CertificateLoader.LoadCertificate(authority.RawData));

			var result = _validator.Validate(leaf);

			// If the check fails, the validator's message is shown as the failure text.
			Assert.True(result.IsValid, result.Message);
			Assert.Equal(ValidationErrorType.None, result.ErrorType);
		}
	}
}
