/*
 * Kinds of certificate validation error. None means no error.
 */
namespace AI.Enterprise.Utilities.Certificates
{
	public enum ValidationErrorType
	{
		None,
		FileNotFound,
		Expired,
		Invalid,
		Unknown
	}
}
