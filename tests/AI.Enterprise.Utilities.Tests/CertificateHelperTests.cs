/*
 * Finding the root of a chain and making a certificate from Base64.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using AI.Enterprise.Utilities.Certificates;
using Xunit;

namespace AI.Enterprise.Utilities.Tests
{
	public class CertificateHelperTests
	{
		[Fact]
		public void GetRootCertificate_GivesAuthorityOfChain_AndNullForPartialChain()
		{
			using var authority = TestCertificates.Create("CN=Root Test CA", authority: true);
			using var leaf = TestCertificates.Create("CN=Root Test Leaf", authority);
			using var chain = new X509Chain();
			// NoCheck stops Build from looking up revocation for these offline certificates.
			// ExtraStore lets it reach the authority, which is in no store.
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			chain.ChainPolicy.ExtraStore.Add(authority);
			chain.Build(leaf);

			// The authority at the top of the built chain is returned as the root.
			Assert.Equal(authority.Thumbprint, CertificateHelper.GetRootCertificate(chain).Thumbprint);
			// Built from the leaf alone, with its authority in no store, the result is null.
			Assert.Null(CertificateHelper.GetRootCertificate(leaf));
		}

		[Fact]
		public void ConstructFromBase64_RoundTripsCertificate()
		{
			using var certificate = TestCertificates.Create("CN=Base64 Test");

			// The second argument is the PFX password. The result must keep the private key.
			using var constructed = CertificateHelper.ConstructFromBase64(Convert.ToBase64String(certificate.Export(X509ContentType.Pfx, "secret")), "secret");

			Assert.Equal(certificate.Thumbprint, constructed.Thumbprint);
			Assert.True(constructed.HasPrivateKey);
		}

		[Theory]
		[InlineData(null)]
		[InlineData("not base64!")]
		[InlineData("AAAA")]
		public void ConstructFromBase64_BadInput_GivesNull(string base64String)
		{
			// Called without a password. Each bad input gives null rather than throwing.
			Assert.Null(CertificateHelper.ConstructFromBase64(base64String));
		}
	}
}
