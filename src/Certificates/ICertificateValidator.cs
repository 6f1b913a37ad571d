/*
 * Checks a certificate file or object and returns the result.
 */
using System.Security.Cryptography.X509Certificates;

namespace AI.Enterprise.Utilities.Certificates
{
	public interface ICertificateValidator
	{
		ValidationResult Validate(string filePath, string password);

		ValidationResult Validate(X509Certificate2 certificate);
	}
}
