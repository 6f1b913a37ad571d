/*
 * Base for console commands. Subclasses implement DoWorkAsync and pass parsed options with an
 * action to Process or ProcessAsync, which log start and completion using the options' string form
 * and then end the process.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace AI.Enterprise.Utilities.ConsoleTools
{
	public abstract class BaseWorker
	{
		protected readonly ILogger Logger;
		protected BaseWorker(ILogger logger)
		{
			Logger = logger;
		}

		public abstract Task DoWorkAsync(string[] args, CancellationToken cancellationToken);

		protected void Process<T>(T options, Action<T> action)
		{
			try
			{
				Logger.LogInformation($"Operation {options} started");

				action(options);

				Logger.LogInformation($"Operation {options} completed");
				// Success ends the whole process with exit code 0, so nothing after this call in
				// the caller runs.
				Environment.Exit(0);
			}
			catch (Exception ex)
			{
				LogErrorAndExit(options, ex);
			}
		}

		protected async Task ProcessAsync<T>(T options, Func<T, CancellationToken, Task> action, CancellationToken cancellationToken)
		{
			try
			{
				Logger.LogInformation($"Operation {options} started");

				await action(options, cancellationToken);

				Logger.LogInformation($"Operation {options} completed");
				Environment.Exit(0);
			}
			catch (Exception ex)
			{
				LogErrorAndExit(options, ex);
			}
		}

		private void LogErrorAndExit<T>(T options, Exception ex)
		{
			Logger.LogError(ex, $"Operation {options} failed");
			Console.WriteLine(ex.Message);
			// Any failure is logged, its message is printed to the console, and the process ends
			// with code 1000.
			Environment.Exit(1000);
		}
	}
}
