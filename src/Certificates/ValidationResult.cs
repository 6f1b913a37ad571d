/*
 * Result of a certificate validation: whether it is valid, and if not, the kind of error and its
 * message.
 */
namespace AI.Enterprise.Utilities.Certificates
{
	public class ValidationResult
	{
		public bool IsValid { get; set; }

		public string Message { get; set; }

		public ValidationErrorType ErrorType { get; set; }
	}
}
