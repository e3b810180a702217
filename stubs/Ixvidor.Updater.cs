/*
 * Stand-in for the Ixvidor updater contract, which no registry serves: the module that update
 * backends depend on, the backend interface the application drives, and the registration of a
 * backend factory in the application's services.
 */
using Ixvidor.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Updater
{
	public sealed class UpdaterModule : IxvidorModule;
}

namespace Ixvidor.Updater.Internal
{
	public interface IUpdateBackend
	{
		bool CanInstallUpdates { get; }
		string? CurrentVersion { get; }
		bool SupportsPrepared(UpdateRelease release, UpdateCheckResult previous, UpdateCheckResult current);
		Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken);
		Task<IPreparedUpdate> PrepareAsync(
			UpdateRelease release, IProgress<int> progress, CancellationToken cancellationToken);
	}

	public interface IPreparedUpdate : IAsyncDisposable
	{
		bool CanRestart { get; }
		ValueTask ApplyAsync(bool restart);
	}

	public sealed record UpdateRelease(
		IUpdateBackend Source, string Version, object? NativePackage, string? Notes, long Size,
		bool IsDowngrade);

	public enum UpdateCheckStatus
	{
		NoUpdates,
		Finished
	}

	public sealed record UpdateCheckResult(
		UpdateCheckStatus Status, UpdateRelease? Release = null, Exception? Error = null,
		bool Cancelled = false);

	public static class UpdaterRegistration
	{
		public static void AddBackend(
			IServiceCollection services, Func<IServiceProvider, IUpdateBackend> factory) =>
			services.AddSingleton(factory);
	}
}
