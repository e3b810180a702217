/*
 * Stand-in for the Ixvidor module host, which no registry serves. Adding a module creates it once
 * per builder, lets it add the modules it depends on first, then lets it register its services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core;

public abstract class IxvidorModule
{
	public virtual void ConfigureModule(ModuleBuilder builder)
	{
	}

	public virtual void ConfigureServices(ModuleContext context)
	{
	}
}

public sealed class ModuleBuilder(IHostApplicationBuilder host)
{
	public IHostApplicationBuilder Host => host;

	public ModuleBuilder AddModule<T>() where T : IxvidorModule, new()
	{
		host.AddModule<T>();
		return this;
	}
}

public sealed class ModuleContext(IServiceCollection services)
{
	public IServiceCollection Services => services;
}

public static class ModuleHostExtensions
{
	public static IHostApplicationBuilder AddModule<T>(this IHostApplicationBuilder builder)
		where T : IxvidorModule, new()
	{
		if (builder.Properties.TryAdd((typeof(IxvidorModule), typeof(T)), true))
		{
			T module = new();
			module.ConfigureModule(new ModuleBuilder(builder));
			module.ConfigureServices(new ModuleContext(builder.Services));
		}
		return builder;
	}

	public static IHostApplicationBuilder ConfigureApplicationServices(
		this IHostApplicationBuilder builder, Action<ModuleContext> app)
	{
		app(new ModuleContext(builder.Services));
		return builder;
	}
}
