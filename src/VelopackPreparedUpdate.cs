/*
 * Holds a downloaded and verified package and checks it once more on ApplyAsync before handing it
 * to Velopack's UpdateExe.Apply.
 */
using System.Security.Cryptography;
using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;
using Ixvidor.Updater.Internal;

namespace Ixvidor.Updater.Velopack;

internal sealed class VelopackPreparedUpdate(
	IVelopackLocator locator, VelopackAsset target, bool silentApply) :
	IPreparedUpdate
{
	public bool CanRestart => true;

	public ValueTask ApplyAsync(bool restart)
	{
		string package = Path.Combine(locator.PackagesDir, target.FileName);
		using (FileStream stream = File.OpenRead(package))
		{
			// Size and checksum are rechecked because the file in the packages folder could have
			// changed since PrepareAsync verified it.
			if (stream.Length != target.Size)
			{
				throw new ChecksumFailedException(
					package, "The prepared package size has changed.");
			}
			string actual = string.IsNullOrEmpty(target.SHA256)
				? Convert.ToHexString(SHA1.HashData(stream))
				: Convert.ToHexString(SHA256.HashData(stream));
			string expected = string.IsNullOrEmpty(target.SHA256)
				? target.SHA1 : target.SHA256;
			if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
			{
				throw new ChecksumFailedException(
					package, "The prepared package checksum has changed.");
			}
			UpdateExe.Apply(
				locator,
				target,
				silentApply,
				(uint)Environment.ProcessId,
				restart);
			return ValueTask.CompletedTask;
		}
	}

	/// <summary>
	/// Nothing is held open between calls, so disposal has no work to do.
	/// </summary>
	public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
