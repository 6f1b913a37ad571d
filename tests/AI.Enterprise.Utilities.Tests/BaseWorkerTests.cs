/*
 * Runs the example worker in a child process, since BaseWorker ends the process it runs in.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AI.Enterprise.Utilities.Tests
{
	public class BaseWorkerTests
	{
		[Theory]
		[InlineData("validate missing.pfx", 0, "FileNotFound")]
		[InlineData("bogus", 1000, "Unknown command: bogus")]
		public void ProcessAsync_EndsWithExitCodeAndPrintsOutcome(string arguments, int exitCode, string output)
		{
			var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "AI.Enterprise.Utilities.Example.dll") + " " + arguments)
			{
				RedirectStandardOutput = true
			};

			using var process = Process.Start(start);
			var printed = process.StandardOutput.ReadToEnd();
			process.WaitForExit();

			// Linux keeps only the low byte of an exit code, so 1000 is seen as 232 there.
			Assert.Equal(exitCode & 0xFF, process.ExitCode & 0xFF);
			Assert.Contains(output, printed);
		}
	}
}
