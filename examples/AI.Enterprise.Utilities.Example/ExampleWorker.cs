/*
 * Example console worker built on BaseWorker. Reads a command and its arguments and runs it through
 * ProcessAsync: validate a certificate file, verify a release signature, or encrypt and decrypt
 * text with a certificate from CurrentUser/My.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using AI.Common.PathUtils;
using AI.Enterprise.Utilities.Certificates;
using AI.Enterprise.Utilities.ConsoleTools;
using Microsoft.Extensions.Logging;

namespace AI.Enterprise.Utilities.Example
{
	/// <summary>
	/// Command holds the first command-line argument and Arguments holds the rest. Overriding
	/// ToString means the string form of the options shows the command alone and none of the
	/// arguments.
	/// </summary>
	public record CommandOptions(string Command, string[] Arguments)
	{
		public override string ToString() => Command;
	}

	public class ExampleWorker : BaseWorker
	{
		public ExampleWorker(ILogger logger) : base(logger)
		{
		}

		public override Task DoWorkAsync(string[] args, CancellationToken cancellationToken)
		{
			// With no arguments, FirstOrDefault gives a null command and Skip(1) gives an empty
			// array. A null command falls through to the default case and throws. For example,
			// "bogus" ends the process with exit code 1000 and prints "Unknown command: bogus", as
			// the worker tests check.
			return ProcessAsync(new CommandOptions(args.FirstOrDefault(), args.Skip(1).ToArray()), RunAsync, cancellationToken);
		}

		/// <summary>
		/// Runs synchronously and returns a completed task. Any exception, including an index error
		/// when too few arguments are given, goes straight to ProcessAsync.
		/// </summary>
		private static Task RunAsync(CommandOptions options, CancellationToken cancellationToken)
		{
			var arguments = options.Arguments;
			switch (options.Command)
			{
				case "validate":
					// The first argument is the certificate file. The second is an optional
					// password, which is null when it is not given.
					var result = new CertificateValidator().Validate(arguments[0], arguments.ElementAtOrDefault(1));
					Console.WriteLine($"IsValid: {result.IsValid}, ErrorType: {result.ErrorType}, Message: {result.Message}");
					break;
				case "verify":
					// The first argument is the path of the signature file. The second names the
					// file whose bytes are checked against it.
					Console.WriteLine(SignHelper.Verify(new SystemPath(arguments[0]), File.ReadAllBytes(arguments[1])));
					break;
				case "encrypt":
					// The command line gives the thumbprint first and the text second. The helper
					// takes them the other way round, text then thumbprint.
					CertificateCryptoHelper.EncryptString(arguments[1], arguments[0], StoreLocation.CurrentUser, StoreName.My);
					break;
				case "decrypt":
					// Uses the same thumbprint-then-text order as encrypt, and prints the
					// recovered plaintext.
					Console.WriteLine(CertificateCryptoHelper.DecryptString(arguments[1], arguments[0], StoreLocation.CurrentUser, StoreName.My));
					break;
				default:
					throw new ArgumentException($"Unknown command: {options.Command}");
			}

			return Task.CompletedTask;
		}
	}
}
