/*
 * Checks data against a release signature. Verify reads a JSON file that maps private-key names to
 * hex-encoded signatures and picks an entry whose key name is in the built-in mapping. It then
 * loads the paired PEM public key embedded in the assembly and verifies the bytes with RSA-PSS
 * over SHA-256.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AI.Common.PathUtils;
using AI.Enterprise.Utilities.Exceptions;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;

namespace AI.Enterprise.Utilities
{
	public static class SignHelper
	{
		public static bool Verify(SystemPath signPath, byte[] data)
		{
			var signInfo = GetSignInformation(signPath);
			using var reader = new StreamReader(GetPublicKey(signInfo.publicKeyFileName));
			var publicKey = (RsaKeyParameters)new PemReader(reader).ReadObject();
			var sign = HexStringToByteArray(signInfo.sign);
			var signer = new PssSigner(new RsaEngine(), new Sha256Digest());
			signer.Init(false, publicKey);
			signer.BlockUpdate(data, 0, data.Length);
			return signer.VerifySignature(sign);
		}

		private static (string publicKeyFileName, string sign) GetSignInformation(SystemPath signPath)
		{
			var signInformationList = JsonConvert.DeserializeObject<Dictionary<string, string>>(signPath.ReadAllText());
		
			// Entries are walked in reverse enumeration order, so when several key names are known
			// the later-listed one wins. A file with only unknown names falls through to the
			// exception.
			foreach (var (key, sign) in signInformationList.Reverse())
			{
				if (KeysFileNamesMapping.ContainsKey(key))
					return (KeysFileNamesMapping[key], sign);
			}

			throw new Exception("Private and public key match not found.");
		}

		/// <summary>
		/// Reads two characters at each even index, so "0aff" gives 0x0A, 0xFF. With an odd-length
		/// string, the last Substring runs past the end and throws.
		/// </summary>
		private static byte[] HexStringToByteArray(string hex)
		{
			return Enumerable.Range(0, hex.Length)
				.Where(x => x % 2 == 0)
				.Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
				.ToArray();
		}

		static Stream GetPublicKey(string publicKeyName)
		{
			var assembly = Assembly.GetExecutingAssembly();
			return assembly.GetManifestResourceStream(assembly.GetName().Name + "." + publicKeyName);
		}
		private static readonly Dictionary<string, string> KeysFileNamesMapping = new()
		{
			{"ReleaseSignPrivateKey.2018.06.pem", "ReleaseSignPublickKey.2018.06.pub"}
		};
	}
}
