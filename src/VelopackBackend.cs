/*
 * Wraps Velopack's UpdateManager as an update backend. CheckAsync asks the feed for a newer
 * release, validates and copies each package entry, and wraps the result in an UpdateRelease tied
 * to this instance. PrepareAsync downloads that release and checks the package file on disk
 * against the expected size and checksum before it returns a prepared update. When the download
 * rebuilds the package from deltas, the DownloadAndApplyDeltaUpdates override records the rebuilt
 * file's own size and SHA256 in _reconstructedPackage. PrepareAsync clears that field before
 * downloading and reads it afterwards.
 */
using System.Security.Cryptography;
using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;
using Velopack.Sources;
using Ixvidor.Updater.Internal;

namespace Ixvidor.Updater.Velopack;

internal sealed class VelopackBackend(
	IUpdateSource source, UpdateOptions options, IVelopackLocator locator,
	bool silentApply = false) :
	UpdateManager(source, options, locator), IUpdateBackend, IAsyncDisposable
{
	/// <summary>
	/// Only the delta override sets this, during a download; null means the full package from the
	/// feed is the one to verify.
	/// </summary>
	private VelopackAsset? _reconstructedPackage;

	public bool CanInstallUpdates => IsInstalled;
	string? IUpdateBackend.CurrentVersion => CurrentVersion?.ToNormalizedString();

	public bool SupportsPrepared(
		UpdateRelease release,
		UpdateCheckResult previous,
		UpdateCheckResult current) => true;

	public Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken) =>
		Task.Run(async () =>
		{
			UpdateInfo? updates = await CheckForUpdatesAsync();
			cancellationToken.ThrowIfCancellationRequested();
			if (updates is null)
			{
				return new UpdateCheckResult(
					UpdateCheckStatus.NoUpdates, null, null, false);
			}

			// The target must be a full package, and any entry that fails SnapshotAsset aborts the
			// whole check with InvalidDataException.
			VelopackAsset targetAsset = SnapshotAsset(updates.TargetFullRelease, VelopackAssetType.Full);
			UpdateInfo sanitizedUpdates = new(
				targetAsset,
				updates.IsDowngrade,
				updates.BaseRelease is null ? null : updates.BaseRelease with { },
				[.. updates.DeltasToTarget.Select(v => SnapshotAsset(v, VelopackAssetType.Delta))]);
			// The release counts as a downgrade only when the current version is known and higher
			// than the target, e.g. current 2.0.0 with target 1.9.0.
			return new UpdateCheckResult(
				UpdateCheckStatus.Finished,
				new UpdateRelease(this, targetAsset.Version.ToNormalizedString(), sanitizedUpdates,
					targetAsset.NotesMarkdown, targetAsset.Size,
					CurrentVersion is not null && targetAsset.Version < CurrentVersion));
		}, cancellationToken);

	public Task<IPreparedUpdate> PrepareAsync(
		UpdateRelease release,
		IProgress<int> progress,
		CancellationToken cancellationToken) =>
		Task.Run<IPreparedUpdate>(async () =>
		{
			// Releases from another backend, or ones that lack the Velopack UpdateInfo built by
			// CheckAsync, are rejected.
			if (release.Source != this || release.NativePackage is not UpdateInfo updates)
			{
				throw new InvalidOperationException(
					"The update release was not produced by the Velopack updater.");
			}

			// Cleared first so that a rebuilt package recorded by an earlier prepare is not
			// checked against this download.
			_reconstructedPackage = null;
			await DownloadUpdatesAsync(
				updates, value => progress?.Report(value), cancelToken: cancellationToken);

			VelopackAsset target = updates.TargetFullRelease;
			// A package rebuilt from deltas carries its own size and checksum.
			VelopackAsset preparedPackage = _reconstructedPackage ?? target;
			string packagePath = Path.Combine(Locator.PackagesDir, target.FileName);
			using (FileStream package = File.OpenRead(packagePath))
			{
				// SHA256 is used when present, otherwise SHA1; Convert.ToHexString yields
				// uppercase hex, so the comparison below ignores case.
				string hash = string.IsNullOrEmpty(preparedPackage.SHA256) ?
					Convert.ToHexString(await SHA1.HashDataAsync(package, cancellationToken)) :
					Convert.ToHexString(await SHA256.HashDataAsync(package, cancellationToken));
				string expected = string.IsNullOrEmpty(preparedPackage.SHA256) ? preparedPackage.SHA1 : preparedPackage.SHA256;
				if (package.Length != preparedPackage.Size ||
					!string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase))
				{
					throw new ChecksumFailedException(packagePath,
						"The downloaded update package checksum is invalid.");
				}
			}

			return new VelopackPreparedUpdate(Locator, preparedPackage, silentApply);
		}, cancellationToken);

	protected override async Task DownloadAndApplyDeltaUpdates(
		UpdateInfo updates,
		string targetFile,
		Action<int> progress,
		CancellationToken cancelToken)
	{
		await base.DownloadAndApplyDeltaUpdates(updates, targetFile, progress, cancelToken);
		await using FileStream package = File.OpenRead(targetFile);
		// The base class has written the rebuilt package to targetFile. Its measured length and
		// SHA256 replace the feed's values, and SHA1 is blanked so later checks pick SHA256.
		_reconstructedPackage = updates.TargetFullRelease with
		{
			Size = package.Length,
			SHA256 = Convert.ToHexString(
				await SHA256.HashDataAsync(package, cancelToken)),
			SHA1 = string.Empty
		};
	}

	private VelopackAsset SnapshotAsset(VelopackAsset asset, VelopackAssetType type)
	{
		// Rejects entries with a foreign package id, the wrong type, no version, a negative size,
		// or no checksum at all. It also rejects a file name that is blank, contains a path
		// separator, is not a bare name or is not a .nupkg. For example "app-1.2.0-full.nupkg"
		// passes while "../app.nupkg" fails.
		if (asset.PackageId != AppId ||
			asset.Type != type ||
			asset.Version is null ||
			asset.Size < 0 ||
			string.IsNullOrWhiteSpace(asset.FileName) ||
			asset.FileName.IndexOfAny(['/', '\\']) >= 0 ||
			Path.GetFileName(asset.FileName) != asset.FileName ||
			!asset.FileName.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase) ||
			(string.IsNullOrWhiteSpace(asset.SHA256) && string.IsNullOrWhiteSpace(asset.SHA1)))
		{
			throw new InvalidDataException("The update feed contains an invalid package identity, file name or checksum.");
		}

		// Returns a new record instance, so the release does not share the feed's object.
		return asset with { };
	}

	public async ValueTask DisposeAsync()
	{
		// Only the source is disposed, and async disposal is preferred when the source offers
		// both.
		if (Source is IAsyncDisposable asyncDisposable)
		{
			await asyncDisposable.DisposeAsync();
		}
		else if (Source is IDisposable disposable)
		{
			disposable.Dispose();
		}
	}
}
