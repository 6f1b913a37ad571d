/*
 * Exception thrown when a certificate or its private key cannot be found or loaded.
 */
using System;

namespace AI.Enterprise.Utilities.Exceptions
{
	public class CertificateLoadException : Exception
	{
		public CertificateLoadException()
		{
		}

		public CertificateLoadException(string message) : base(message)
		{
		}

		public CertificateLoadException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
