/*
 * Drives the plug-in as an application does: a host built with AddVelopackUpdater…, and the
 * IUpdateBackend it registers, over an installed app that a TestVelopackLocator places in a
 * temporary folder and a feed that the tests write there.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Ixvidor.Core;
using Ixvidor.Updater.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;
using Velopack.Sources;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvidor.Updater.Velopack.Tests;

/// <summary>
/// Exercises the Velopack update backend the way a host application uses it: each test registers
/// the updater on a HostApplicationBuilder, builds the host once and resolves the IUpdateBackend.
/// The constructor runs Velopack with a test locator that presents an installed app "App" at
/// version 1.0.0, with a shell script as its updater, all inside a fresh temporary folder. Publish
/// writes a one-package feed into that folder, and Prepare checks and then downloads whatever
/// release the check found. Web and GitHub tests route HTTP through FolderHandler, which serves the
/// same feed files and records each request for assertions.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
	/// <summary>
	/// xUnit creates a new instance for every test, so each test gets its own folder, which Dispose
	/// deletes together with anything the test wrote.
	/// </summary>
	private readonly string _root = Directory.CreateTempSubdirectory().FullName;
	private readonly HostApplicationBuilder _builder;
	private IHost? _host;

	private string Feed => Path.Combine(_root, "feed");
	private string Packages => Path.Combine(_root, "packages");

	public UpdaterTests()
	{
		Directory.CreateDirectory(Feed);
		Directory.CreateDirectory(Packages);
		string update = Path.Combine(_root, "update.sh");
		// The updater script writes its arguments to a file named applied, so the apply test can
		// see what the backend handed over.
		File.WriteAllText(update, $"#!/bin/sh\necho \"$@\" > {_root}/applied\n");
		// 0b111_101_101 is mode 755: the owner can run the script, and all other users can read
		// and run it.
		File.SetUnixFileMode(update, (UnixFileMode)0b111_101_101);
		VelopackApp.Build().SetLocator(new TestVelopackLocator(
			"App", "1.0.0", Packages, _root, _root, update)).Run();
		// The content root is set to the temporary folder so that an appsettings.json written
		// there is the one the updater settings read.
		_builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = _root });
	}

	public void Dispose()
	{
		_host?.Dispose();
		Directory.Delete(_root, true);
	}

	private VelopackBackend Backend()
	{
		// The host is kept in a field so Dispose can dispose it; tests that need more than one
		// host build the extra ones themselves.
		_host = _builder.Build();
		return (VelopackBackend)_host.Services.GetRequiredService<IUpdateBackend>();
	}

	/// <summary>
	/// Reads the non-public Source property of UpdateManager from the backend, so tests can check
	/// which IUpdateSource the registration chose.
	/// </summary>
	private static object SourceOf(VelopackBackend backend) => typeof(UpdateManager)
		.GetProperty("Source", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(backend)!;

	/// <summary>
	/// Each call rewrites releases.linux.json with a single Full asset, so only the most recently
	/// published version is listed. The package file is stored under the last segment of fileName,
	/// while the feed lists fileName exactly as given. With checksum false, SHA256 is an empty
	/// string.
	/// </summary>
	private void Publish(string version, string id = "App", string? fileName = null, bool checksum = true)
	{
		byte[] data = RandomNumberGenerator.GetBytes(100);
		fileName ??= $"App-{version}-full.nupkg";
		File.WriteAllBytes(Path.Combine(Feed, Path.GetFileName(fileName)), data);
		File.WriteAllText(Path.Combine(Feed, "releases.linux.json"), JsonSerializer.Serialize(new
		{
			Assets = new[]
			{
				new
				{
					PackageId = id, Version = version, Type = "Full", FileName = fileName, Size = data.Length,
					SHA256 = checksum ? Convert.ToHexString(SHA256.HashData(data)) : "", NotesMarkdown = "Notes"
				}
			}
		}));
	}

	/// <summary>
	/// If the check finds no release, Release is null and is passed on to PrepareAsync as is.
	/// </summary>
	private async Task<IPreparedUpdate> Prepare(IUpdateBackend backend, IProgress<int>? progress = null)
	{
		UpdateCheckResult result = await backend.CheckAsync(default);
		return await backend.PrepareAsync(result.Release!, progress ?? new Progress<int>(), default);
	}

	[Fact]
	public async Task WebFeedDownloadsThroughTheNamedClient()
	{
		Publish("2.0.0");
		List<HttpRequestMessage> requests = [];
		_builder.AddVelopackUpdater("http://updates.test/", configureHttp: http => http
			.ConfigurePrimaryHttpMessageHandler(() => new FolderHandler(Feed, requests)));
		VelopackBackend backend = Backend();

		await using IPreparedUpdate update = await Prepare(backend);

		Assert.IsType<SimpleWebSource>(SourceOf(backend));
		// The feed is requested first and the package second, and every request must carry a
		// User-Agent header.
		Assert.Equal(["/releases.linux.json", "/App-2.0.0-full.nupkg"], requests.Select(r => r.RequestUri!.AbsolutePath));
		Assert.All(requests, r => Assert.NotEmpty(r.Headers.UserAgent));
	}

	[Fact]
	public async Task DownloadClientReplacesDefaultHeaders()
	{
		List<HttpRequestMessage> requests = [];
		File.WriteAllText(Path.Combine(Feed, "file"), "");
		_builder.AddVelopackUpdater("feed", configureHttp: http => http
			.ConfigureHttpClient(client => client.DefaultRequestHeaders.Add("X-Test", "default"))
			.ConfigurePrimaryHttpMessageHandler(() => new FolderHandler(Feed, requests)));
		Backend();

		await new VelopackHttpDownloader(_host!.Services.GetRequiredService<IHttpClientFactory>())
			.DownloadString("http://updates.test/file", new Dictionary<string, string> { ["X-Test"] = "given" }, 1);

		// A header given to the download call replaces the client's default header of the same
		// name instead of being added alongside it, so only "given" remains.
		Assert.Equal(["given"], requests.Single().Headers.GetValues("X-Test"));
	}

	[Fact]
	public async Task FolderFeedAndFileUriCheckForNewerReleases()
	{
		_builder.AddVelopackUpdater("feed");
		IUpdateBackend relative = Backend();
		// A feed whose only release matches the installed 1.0.0 reports NoUpdates.
		Publish("1.0.0");
		Assert.Equal(UpdateCheckStatus.NoUpdates, (await relative.CheckAsync(default)).Status);

		Publish("2.0.0");
		UpdateCheckResult result = await relative.CheckAsync(default);
		HostApplicationBuilder file = Host.CreateApplicationBuilder();
		file.AddVelopackUpdater(new Uri(Feed).AbsoluteUri);
		using IHost host = file.Build();
		Assert.Equal(UpdateCheckStatus.Finished,
			(await host.Services.GetRequiredService<IUpdateBackend>().CheckAsync(default)).Status);

		Assert.True(relative.CanInstallUpdates);
		Assert.Equal("1.0.0", relative.CurrentVersion);
		Assert.Equal(UpdateCheckStatus.Finished, result.Status);
		// Notes come from NotesMarkdown and Size from the 100 random bytes.
		Assert.Equal(("2.0.0", "Notes", 100L, false),
			(result.Release!.Version, result.Release.Notes, result.Release.Size, result.Release.IsDowngrade));
	}

	[Fact]
	public async Task GitHubSourceTakesTokenAndPrerelease()
	{
		// FolderHandler answers by the last path segment, so the GitHub API request for releases
		// gets an empty list.
		File.WriteAllText(Path.Combine(Feed, "releases"), "[]");
		List<HttpRequestMessage> requests = [];
		_builder.AddVelopackUpdaterGitHub("https://github.com/owner/app", options => options.IncludePrerelease = true,
			_ => "token", http => http.ConfigurePrimaryHttpMessageHandler(() => new FolderHandler(Feed, requests)));
		VelopackBackend backend = Backend();

		await backend.CheckAsync(default);

		Assert.True(((GithubSource)SourceOf(backend)).Prerelease);
		Assert.Contains("token", requests.Single().Headers.Authorization!.ToString());
	}

	[Fact]
	public void CustomSourceWinsAndIsDisposedWithTheHost()
	{
		DisposableSource first = new(new DirectoryInfo(Feed)), second = new(new DirectoryInfo(Feed));
		_builder.Services.ConfigureVelopackUpdater(_ => first);
		_builder.AddVelopackUpdater(_ => second);
		// The registration made last wins: the source from this call replaces second, which
		// AddVelopackUpdater registered earlier.
		_builder.Services.ConfigureVelopackUpdater(_ => first);
		Assert.Same(first, SourceOf(Backend()));

		HostApplicationBuilder before = Host.CreateApplicationBuilder();
		// A source configured before the module is added still applies. Because it implements
		// IAsyncDisposable, disposing the host disposes it.
		before.Services.ConfigureVelopackUpdater(_ => second);
		before.AddModule<VelopackUpdaterModule>();
		using (IHost host = before.Build())
		{
			Assert.Same(second, SourceOf((VelopackBackend)host.Services.GetRequiredService<IUpdateBackend>()));
		}

		Assert.True(second.Disposed);
	}

	[Fact]
	public void SettingsBindBeforeTheCallback()
	{
		File.WriteAllText(Path.Combine(_root, "appsettings.json"),
			"""{ "Updater": { "Location": "feed", "ExplicitChannel": "beta", "MaximumDeltasBeforeFallback": 3 } }""");
		// A null location keeps "feed" from the settings file, and the callback turning 3 into 4
		// proves that the settings are applied before it.
		_builder.AddVelopackUpdater((string?)null, options => options.MaximumDeltasBeforeFallback++);

		Backend();
		VelopackUpdaterOptions options = _host!.Services.GetRequiredService<IOptions<VelopackUpdaterOptions>>().Value;

		Assert.Equal(("feed", "beta", 4), (options.Location, options.ExplicitChannel, options.MaximumDeltasBeforeFallback));
	}

	[Fact]
	public async Task PrepareAndApplyHandThePackageToTheUpdater()
	{
		Publish("2.0.0");
		_builder.AddVelopackUpdater("feed");
		List<int> progress = [];

		await using IPreparedUpdate update = await Prepare(Backend(), new SyncProgress(progress.Add));
		await update.ApplyAsync(restart: false);

		Assert.Equal(100, progress.Last());
		// The script runs as a separate process, so the test polls for up to 50 × 100 ms, about 5
		// seconds, for its output.
		for (int i = 0; i < 50 && !File.Exists(Path.Combine(_root, "applied")); i++)
		{
			await Task.Delay(100);
		}
		Assert.Contains("App-2.0.0-full.nupkg", File.ReadAllText(Path.Combine(_root, "applied")));
	}

	[Theory]
	[InlineData("ftp://updates.test/feed")]
	[InlineData("http://[bad/feed")]
	public void RejectsFeedUrisThatAreNotHttp(string location)
	{
		_builder.AddVelopackUpdater(location);
		// Both locations are rejected when the host is built and the backend resolved, not when
		// they are registered.
		Assert.Throws<ArgumentException>(() => Backend());
	}

	[Fact]
	public void RejectsBadRegistrations()
	{
		// A null source factory is rejected at once, during registration.
		Assert.Throws<ArgumentNullException>(() => _builder.AddVelopackUpdater((Func<IServiceProvider, IUpdateSource>)null!));
		_builder.AddVelopackUpdaterGitHub("owner/app");
		Assert.Throws<ArgumentException>(() => Backend());

		HostApplicationBuilder nullSource = Host.CreateApplicationBuilder();
		nullSource.AddVelopackUpdater(_ => null!);
		// A factory that returns null fails only when the backend is resolved.
		Assert.Throws<InvalidOperationException>(() => nullSource.Build().Services.GetRequiredService<IUpdateBackend>());

		HostApplicationBuilder blankChannel = Host.CreateApplicationBuilder();
		blankChannel.AddVelopackUpdater("feed", options => options.ExplicitChannel = " ");
		Assert.Throws<ArgumentException>(() => blankChannel.Build().Services.GetRequiredService<IUpdateBackend>());
	}

	[Fact]
	public void RejectsUnknownSettings()
	{
		File.WriteAllText(Path.Combine(_root, "appsettings.json"), """{ "Updater": { "Locaton": "feed" } }""");
		// Settings are read while the updater is registered, so a misspelled key such as Locaton
		// throws from AddVelopackUpdater itself.
		Assert.Throws<JsonException>(() => _builder.AddVelopackUpdater());
	}

	[Theory]
	[InlineData("Other", "App-2.0.0-full.nupkg", true)]
	[InlineData("App", "../App-2.0.0-full.nupkg", true)]
	[InlineData("App", "App-2.0.0-full.nupkg", false)]
	public async Task RejectsInvalidFeedEntries(string id, string fileName, bool checksum)
	{
		// The three cases are a package id other than App, a file name containing a path segment,
		// and an empty checksum; each one fails the check.
		Publish("2.0.0", id, fileName, checksum);
		_builder.AddVelopackUpdater("feed");
		await Assert.ThrowsAsync<InvalidDataException>(() => Backend().CheckAsync(default));
	}

	[Fact]
	public async Task RejectsForeignReleasesAndChangedPackages()
	{
		Publish("2.0.0");
		_builder.AddVelopackUpdater("feed");
		VelopackBackend backend = Backend();
		UpdateRelease release = (await backend.CheckAsync(default)).Release!;

		await Assert.ThrowsAsync<InvalidOperationException>(() =>
			backend.PrepareAsync(release with { NativePackage = null }, new Progress<int>(), default));
		File.WriteAllBytes(Path.Combine(Feed, "App-2.0.0-full.nupkg"), new byte[100]);
		await Assert.ThrowsAsync<ChecksumFailedException>(() => backend.PrepareAsync(release, new Progress<int>(), default));

		// Republishing writes new bytes together with a matching hash, so the following download
		// succeeds.
		Publish("2.0.0");
		await using IPreparedUpdate update = await Prepare(backend);
		// Corrupting the downloaded copy after preparation makes ApplyAsync check it again and
		// fail.
		File.WriteAllBytes(Path.Combine(Packages, "App-2.0.0-full.nupkg"), new byte[100]);
		await Assert.ThrowsAsync<ChecksumFailedException>(() => update.ApplyAsync(false).AsTask());
	}

	/// <summary>
	/// Progress&lt;T&gt; posts its reports asynchronously, so the last value might not have arrived
	/// when Prepare returns. This class calls the action directly, so the list is complete when the
	/// await finishes.
	/// </summary>
	private sealed class SyncProgress(Action<int> report) : IProgress<int>
	{
		public void Report(int value) => report(value);
	}

	private sealed class DisposableSource(DirectoryInfo folder) : SimpleFileSource(folder), IAsyncDisposable
	{
		public bool Disposed { get; private set; }

		public ValueTask DisposeAsync()
		{
			Disposed = true;
			return ValueTask.CompletedTask;
		}
	}

	/// <summary>
	/// Records each request, then answers 200 with the file from the folder named by the last
	/// segment of the request path. A file that does not exist makes ReadAllBytes throw.
	/// </summary>
	private sealed class FolderHandler(string folder, List<HttpRequestMessage> requests) : HttpMessageHandler
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			requests.Add(request);
			return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = new ByteArrayContent(File.ReadAllBytes(Path.Combine(folder, Path.GetFileName(request.RequestUri!.LocalPath))))
			});
		}
	}
}
