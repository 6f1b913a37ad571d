/*
 * Loading, finding, adding and removing certificates in the CurrentUser/My store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using AI.Enterprise.Utilities.Certificates;
using AI.Enterprise.Utilities.Exceptions;
using Xunit;

namespace AI.Enterprise.Utilities.Tests
{
	/// <summary>
	/// Works on the real CurrentUser/My store. StoreEntry or StoreEntry.Remove clears away each
	/// certificate a test adds.
	/// </summary>
	public class CertificateHelperStoreTests
	{
		[Fact]
		public void LoadFromStore_FindsSelfSignedByThumbprint_OnlyWhenInvalidAllowed()
		{
			using var entry = new StoreEntry(StoreName.My, TestCertificates.Create("CN=Load Test"));
			var thumbprint = entry.Certificate.Thumbprint;

			// The third argument allows invalid certificates. The same untrusted self-signed
			// certificate is found with it set to true, but throws when it is false.
			using var found = CertificateHelper.LoadFromStore(StoreName.My, StoreLocation.CurrentUser, true, thumbprint);

			Assert.Equal(thumbprint, found.Thumbprint);
			Assert.Throws<CertificateLoadException>(() => CertificateHelper.LoadFromStore(StoreName.My, StoreLocation.CurrentUser, false, thumbprint));
		}

		[Theory]
		[InlineData(null)]
		[InlineData(" ")]
		[InlineData("0000000000000000000000000000000000000000")]
		public void LoadFromStore_BlankOrUnknownThumbprint_Throws(string thumbprint)
		{
			// Blank and unknown thumbprints all throw, rather than returning null.
			Assert.Throws<CertificateLoadException>(() => CertificateHelper.LoadFromStore(StoreName.My, StoreLocation.CurrentUser, true, thumbprint));
		}

		[Theory]
		[InlineData(TestCertificates.ClientAuthentication, false)]
		[InlineData(TestCertificates.ServerAuthentication, true)]
		[InlineData(null, true)]
		public void LoadFromStore_ForServerAuth_KeepsServerOrUnrestrictedUsage(string enhancedKeyUsage, bool returned)
		{
			using var entry = new StoreEntry(StoreName.My, TestCertificates.Create("CN=Usage Test", enhancedKeyUsage: enhancedKeyUsage));

			// The fifth argument asks for a server-authentication certificate. A certificate that
			// fails this filter gives null rather than throwing.
			using var found = CertificateHelper.LoadFromStore(StoreName.My, StoreLocation.CurrentUser, true, entry.Certificate.Thumbprint, true);

			Assert.Equal(returned, found != null);
		}

		[Fact]
		public void AddFindAndRemove_WorkOnStore_AndCallBack()
		{
			const string subject = "CN=Add Find Remove Test";
			using var certificate = TestCertificates.Create(subject);
			var removed = new List<X509Certificate2>();
			var errors = new List<Exception>();

			List<X509Certificate2> found;
			try
			{
				CertificateHelper.AddCertificateToStore(certificate, StoreName.My, StoreLocation.CurrentUser);
				found = CertificateHelper.FoundCertificatesBySubjectName(StoreName.My, StoreLocation.CurrentUser, subject).ToList();
				// Appending null adds one bad entry. The removed callback must get each
				// certificate that was found, and the error callback must get exactly one error,
				// for the null.
				CertificateHelper.RemoveCertificates(StoreName.My, StoreLocation.CurrentUser, found.Append(null), removed.Add, errors.Add);
			}
			finally
			{
				// Runs even if a step above throws, so the test never leaves its certificate in
				// the store.
				StoreEntry.Remove(StoreName.My, certificate);
			}

			Assert.Equal(certificate.Thumbprint, Assert.Single(found).Thumbprint);
			// Compares the two lists element by element and in order.
			Assert.Equal(found, removed);
			Assert.Single(errors);
			// Searching by subject again finds nothing, which shows the store itself changed.
			Assert.Empty(CertificateHelper.FoundCertificatesBySubjectName(StoreName.My, StoreLocation.CurrentUser, subject));
		}
	}
}
