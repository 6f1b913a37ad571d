/*
 * Starts the example worker with a console logger. The worker ends the process itself.
 */
using System.Threading;
using AI.Enterprise.Utilities.Example;
using Microsoft.Extensions.Logging;

using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
var worker = new ExampleWorker(loggerFactory.CreateLogger<ExampleWorker>());
await worker.DoWorkAsync(args, CancellationToken.None);
