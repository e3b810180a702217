/*
 * Declares the updater module, which depends on UpdaterModule, registers the settings context and
 * lets VelopackExtensions add its services. VelopackUpdaterOptions holds the settings it binds.
 */
using Confio;
using Ixvidor.Core;
using Velopack;

namespace Ixvidor.Updater.Velopack;

public sealed class VelopackUpdaterModule : IxvidorModule
{
	public override void ConfigureModule(ModuleBuilder builder) => builder
		.AddModule<UpdaterModule>()
		.AddSettings(VelopackUpdaterSettingsContext.Default);

	public override void ConfigureServices(ModuleContext context) =>
		VelopackExtensions.RegisterServices(context.Services);
}

/// <summary>
/// Bound from the "Updater" settings section; unknown JSON members are rejected rather than
/// ignored.
/// </summary>
[SettingsSection("Updater")]
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
	System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed class VelopackUpdaterOptions : UpdateOptions
{
	public string? Location { get; set; }
	public bool SilentApply { get; set; }
	public bool IncludePrerelease { get; set; }

	/// <summary>
	/// Copies these six properties into a new instance that later changes to this object do not
	/// reach.
	/// </summary>
	internal VelopackUpdaterOptions Snapshot() => new()
	{
		Location = Location,
		SilentApply = SilentApply,
		IncludePrerelease = IncludePrerelease,
		ExplicitChannel = ExplicitChannel,
		AllowVersionDowngrade = AllowVersionDowngrade,
		MaximumDeltasBeforeFallback = MaximumDeltasBeforeFallback
	};
}

/// <summary>
/// Source-generated JSON metadata through which the settings section is read.
/// </summary>
[System.Text.Json.Serialization.JsonSerializable(typeof(VelopackUpdaterOptions))]
internal sealed partial class VelopackUpdaterSettingsContext :
	System.Text.Json.Serialization.JsonSerializerContext;
