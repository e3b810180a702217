/*
 * Registers the Velopack updater with the host. The public builder methods add
 * VelopackUpdaterModule and forward to the IServiceCollection overloads, which all meet in
 * Configure. Configure applies the location and callback to VelopackUpdaterOptions, registers a
 * Source record holding the update-source factory, and can customize the named HTTP client.
 * RegisterServices, run by the module, adds the default feed factory, the HTTP client's handler
 * and a backend factory. That backend factory snapshots the options, builds the source and creates
 * a VelopackBackend with the current Velopack locator.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using System.Net;
using Microsoft.Extensions.Options;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;
using Ixvidor.Updater.Internal;
using Ixvidor.Core;
using System.Net.Http;

namespace Ixvidor.Updater.Velopack;

public static class VelopackExtensions
{
	public static IHostApplicationBuilder AddVelopackUpdater(
		this IHostApplicationBuilder builder,
		string? location = null,
		Action<VelopackUpdaterOptions>? configure = null,
		Action<IHttpClientBuilder>? configureHttp = null) =>
		Add(builder, services =>
			services.ConfigureVelopackUpdater(location, configure, configureHttp));

	public static IHostApplicationBuilder AddVelopackUpdaterGitHub(
		this IHostApplicationBuilder builder,
		string? repositoryUrl = null,
		Action<VelopackUpdaterOptions>? configure = null,
		Func<IServiceProvider, string?>? accessToken = null,
		Action<IHttpClientBuilder>? configureHttp = null) =>
		Add(builder, services =>
			services.ConfigureVelopackUpdaterGitHub(
				repositoryUrl, configure, accessToken, configureHttp));

	public static IHostApplicationBuilder AddVelopackUpdater(
		this IHostApplicationBuilder builder,
		Func<IServiceProvider, IUpdateSource> sourceFactory,
		Action<VelopackUpdaterOptions>? configure = null)
	{
		ArgumentNullException.ThrowIfNull(sourceFactory);
		return Add(builder, services =>
			services.ConfigureVelopackUpdater(sourceFactory, configure));
	}

	public static IServiceCollection ConfigureVelopackUpdater(
		this IServiceCollection services,
		string? location = null,
		Action<VelopackUpdaterOptions>? configure = null,
		Action<IHttpClientBuilder>? configureHttp = null)
	{
		return Configure(
			services, location, configure, CreateFeedSource, configureHttp);
	}

	public static IServiceCollection ConfigureVelopackUpdaterGitHub(
		this IServiceCollection services,
		string? repositoryUrl = null,
		Action<VelopackUpdaterOptions>? configure = null,
		Func<IServiceProvider, string?>? accessToken = null,
		Action<IHttpClientBuilder>? configureHttp = null) => Configure(
		services,
		repositoryUrl,
		configure,
		(provider, options) =>
		{
			// The repository must be an absolute http or https URI; the optional token callback is
			// invoked with the resolving provider each time the source is created.
			ArgumentException.ThrowIfNullOrWhiteSpace(options.Location, nameof(options.Location));
			if (!Uri.TryCreate(options.Location, UriKind.Absolute, out Uri? uri))
			{
				throw new ArgumentException(
					"The GitHub repository URI must be absolute.", nameof(options.Location));
			}
			ValidateHttpUri(uri);

			return new GithubSource(
				uri.ToString(),
				accessToken?.Invoke(provider),
				options.IncludePrerelease,
				CreateDownloader(provider));
		},
		configureHttp);

	public static IServiceCollection ConfigureVelopackUpdater(
		this IServiceCollection services,
		Func<IServiceProvider, IUpdateSource> sourceFactory,
		Action<VelopackUpdaterOptions>? configure = null)
	{
		ArgumentNullException.ThrowIfNull(sourceFactory);
		return Configure(
			services,
			null,
			configure,
			(provider, _) => sourceFactory(provider),
			null);
	}

	private static IHostApplicationBuilder Add(
		IHostApplicationBuilder builder, Action<IServiceCollection> configure)
	{
		ArgumentNullException.ThrowIfNull(builder);
		builder.AddModule<VelopackUpdaterModule>();
		builder.ConfigureApplicationServices(app => configure(app.Services));
		return builder;
	}

	private static IServiceCollection Configure(
		IServiceCollection services,
		string? location,
		Action<VelopackUpdaterOptions>? configure,
		Func<IServiceProvider, VelopackUpdaterOptions, IUpdateSource> createSource,
		Action<IHttpClientBuilder>? configureHttp)
	{
		ArgumentNullException.ThrowIfNull(services);
		services.Configure<VelopackUpdaterOptions>(options =>
		{
			// A null location leaves any configured value in place, and the callback runs after it
			// so it can still override it.
			if (location is not null)
			{
				options.Location = location;
			}
			configure?.Invoke(options);
		});
		// Added rather than tried, so an explicit source wins over the default from
		// RegisterServices. If this registration comes first, TryAddSingleton skips the default;
		// if it comes later, it is the one resolved.
		services.AddSingleton(new Source(createSource));
		if (configureHttp is not null)
		{
			configureHttp(services.AddHttpClient(VelopackHttpDownloader.ClientName));
		}
		return services;
	}

	internal static void RegisterServices(IServiceCollection services)
	{
		// The default source treats Location as a web or local feed.
		services.TryAddSingleton(new Source(CreateFeedSource));
		services.AddHttpClient(VelopackHttpDownloader.ClientName)
			.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
			{
				AllowAutoRedirect = true,
				MaxAutomaticRedirections = 10,
				AutomaticDecompression =
					DecompressionMethods.GZip | DecompressionMethods.Deflate
			});
		UpdaterRegistration.AddBackend(services, provider =>
		{
			// The backend gets its own copy of the options, detached from the options instance.
			VelopackUpdaterOptions options = provider.GetRequiredService<IOptions<VelopackUpdaterOptions>>()
				.Value.Snapshot();
			// A channel, when given, must not be blank; null means none was set.
			if (options.ExplicitChannel is { } channel)
			{
				ArgumentException.ThrowIfNullOrWhiteSpace(channel, nameof(options.ExplicitChannel));
			}
			// A source factory that returns null fails here with a clear message rather than later
			// inside Velopack.
			return new VelopackBackend(
				provider.GetRequiredService<Source>().Create(provider, options) ??
					throw new InvalidOperationException(
						"The Velopack source factory returned null."),
				options,
				VelopackLocator.Current,
				options.SilentApply);
		});
	}

	private static IUpdateSource CreateFeedSource(
		IServiceProvider services, VelopackUpdaterOptions options)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(options.Location, nameof(options.Location));
		if (Uri.TryCreate(options.Location, UriKind.Absolute, out Uri? uri) &&
			!uri.IsFile)
		{
			ValidateHttpUri(uri);
			return new SimpleWebSource(
				uri, CreateDownloader(services), 30);
		}
		// A string that looks like a URI but did not parse is treated as an error, not as a folder
		// name.
		if (uri is null && options.Location.Contains("://", StringComparison.Ordinal))
		{
			throw new ArgumentException("The update feed URI is invalid.", nameof(options.Location));
		}
		string root = services.GetRequiredService<IHostEnvironment>().ContentRootPath;
		// Relative paths resolve against the content root, e.g. "updates" under root "/app"
		// becomes "/app/updates"; file URIs use their local path.
		string path = Path.GetFullPath(
			uri is { IsFile: true } ? uri.LocalPath : options.Location, root);
		return new SimpleFileSource(new DirectoryInfo(path));
	}

	private static VelopackHttpDownloader CreateDownloader(IServiceProvider services) =>
		new(services.GetRequiredService<IHttpClientFactory>());

	private static void ValidateHttpUri(Uri uri)
	{
		if (uri.Scheme is not "http" and not "https")
		{
			throw new ArgumentException("The update source must use HTTP or HTTPS.", nameof(uri));
		}
	}

	/// <summary>
	/// A dedicated type lets the factory be registered and resolved without matching any other
	/// delegate of the same signature in the container.
	/// </summary>
	private sealed record Source(
		Func<IServiceProvider, VelopackUpdaterOptions, IUpdateSource> Create);
}
