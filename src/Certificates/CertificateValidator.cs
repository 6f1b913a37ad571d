/*
 * Checks a certificate file or object. A missing path returns FileNotFound; otherwise BaseValidate
 * reports Expired, then Invalid when the chain does not build, or Unknown with the exception
 * message, or else IsValid true.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace AI.Enterprise.Utilities.Certificates
{
	public class CertificateValidator : ICertificateValidator
	{
		public ValidationResult Validate(string filePath, string password)
		{
			if (!File.Exists(filePath)) return new ValidationResult
			{
				Message = "Certificate file doesn't exist",
				ErrorType = ValidationErrorType.FileNotFound,
				IsValid = false
			};

			// Loading happens outside BaseValidate's try, so a wrong password or a bad file throws
			// instead of returning Unknown.
			return BaseValidate(new X509Certificate2(filePath, password));
		}

		public ValidationResult Validate(X509Certificate2 certificate)
		{
			return BaseValidate(certificate);
		}

		private static ValidationResult BaseValidate(X509Certificate2 certificate)
		{
			try
			{
				if (!CheckExpired(certificate)) return new ValidationResult
				{
					Message = "Certificate has expired",
					ErrorType = ValidationErrorType.Expired,
					IsValid = false
				};
				if (!VerifyCertificate(certificate)) return new ValidationResult
				{
					Message = "Certificate is not valid",
					ErrorType = ValidationErrorType.Invalid,
					IsValid = false
				};
			}
			catch (Exception e)
			{
				return new ValidationResult
				{
					Message = "Validation error " + e.Message,
					ErrorType = ValidationErrorType.Unknown,
					IsValid = false
				};
			}

			return new ValidationResult { IsValid = true };
		}

		private static bool CheckExpired(X509Certificate2 cert)
		{
			DateTime.TryParse(cert.GetExpirationDateString(), out var expirationDateTime);

			// True while any part of a day remains: 0.2 days left gives ceiling 1, so valid; 0.2
			// days past gives ceiling 0, so expired. An unparsable date leaves DateTime.MinValue,
			// which counts as expired.
			return Math.Ceiling((expirationDateTime - DateTime.Now).TotalDays) > 0;
		}

		private static bool VerifyCertificate(X509Certificate2 cert)
		{
			var certChain = X509Chain.Create();
			certChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

			return certChain.Build(cert);
		}
	}
}
