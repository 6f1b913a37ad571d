/*
 * Verifying release signatures against the embedded public key. Signatures are made here with the
 * test private key in Data/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using AI.Common.PathUtils;
using Newtonsoft.Json;
using Xunit;

namespace AI.Enterprise.Utilities.Tests
{
	public class SignHelperTests
	{
		/// <summary>
		/// A signature is checked only when its dictionary key equals this name.
		/// </summary>
		private const string KnownKeyName = "ReleaseSignPrivateKey.2018.06.pem";
		private static readonly byte[] Data = { 1, 2, 3, 4, 5 };

		/// <summary>
		/// Reads the test private key from Data under the output directory. It signs with SHA-256
		/// and PSS and returns the signature as hex, the form SignHelper must accept.
		/// </summary>
		private static string Sign(byte[] data)
		{
			using var rsa = RSA.Create();
			rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", KnownKeyName)));
			return Convert.ToHexString(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
		}

		/// <summary>
		/// Writes the signatures as a JSON object mapping key names to hex signatures, because
		/// SignHelper reads them from a path. The file is deleted even if Verify throws.
		/// </summary>
		private static bool Verify(Dictionary<string, string> signatures, byte[] data)
		{
			var path = Path.GetTempFileName();
			File.WriteAllText(path, JsonConvert.SerializeObject(signatures));
			try
			{
				return SignHelper.Verify(new SystemPath(path), data);
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void Verify_SignedData_IsTrue_AndChangedDataFalse()
		{
			var signatures = new Dictionary<string, string> { { KnownKeyName, Sign(Data) } };

			Assert.True(Verify(signatures, Data));
			// Changing the last byte from 5 to 6 makes Verify return false rather than throw.
			Assert.False(Verify(signatures, new byte[] { 1, 2, 3, 4, 6 }));
		}

		[Fact]
		public void Verify_OnlyUnknownKeyNames_Throws()
		{
			// When no key name is known, Verify throws with this exact message.
			var exception = Assert.Throws<Exception>(() => Verify(new Dictionary<string, string> { { "Other.pem", Sign(Data) } }, Data));

			Assert.Equal("Private and public key match not found.", exception.Message);
		}

		[Fact]
		public void Verify_UnknownAndKnownKeyNames_UsesKnown()
		{
			// The unknown names, placed before and after the known one, carry "00". A true result
			// shows they are skipped, not checked.
			var signatures = new Dictionary<string, string> { { "Other.pem", "00" }, { KnownKeyName, Sign(Data) }, { "Later.pem", "00" } };

			Assert.True(Verify(signatures, Data));
		}
	}
}
