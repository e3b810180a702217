/*
 * The host application's part: starts Velopack, registers the updater with the feed location from
 * the first argument (or the "Updater" settings), then checks, prepares and applies an update.
 */
using Ixvidor.Updater.Internal;
using Ixvidor.Updater.Velopack;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Velopack;

VelopackApp.Build().Run();
try
{
	HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
	builder.AddVelopackUpdater(args.FirstOrDefault());
	using IHost host = builder.Build();
	IUpdateBackend backend = host.Services.GetRequiredService<IUpdateBackend>();
	Console.WriteLine($"Version {backend.CurrentVersion}, installed: {backend.CanInstallUpdates}");
	UpdateCheckResult result = await backend.CheckAsync(CancellationToken.None);
	Console.WriteLine($"Check: {result.Status}");
	if (result.Release is { } release)
	{
		Console.WriteLine($"Release {release.Version} ({release.Size} bytes, downgrade: {release.IsDowngrade}): {release.Notes}");
		await using IPreparedUpdate update = await backend.PrepareAsync(
			release, new Progress<int>(p => Console.WriteLine($"Download {p}%")), CancellationToken.None);
		await update.ApplyAsync(restart: false);
		Console.WriteLine($"Handed {release.Version} to the updater");
	}
}
catch (Exception e)
{
	Console.WriteLine($"{e.GetType().Name}: {e.Message}");
}
