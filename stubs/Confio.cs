/*
 * Stand-in for the Confio settings library, which no registry serves. AddSettings reads, for each
 * type that the context serializes and that names a [SettingsSection], that section of the
 * content root's appsettings.json through the context, and applies it to the type's options
 * before any other Configure callback.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Ixvidor.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Confio;

[AttributeUsage(AttributeTargets.Class)]
public sealed class SettingsSectionAttribute(string name) : Attribute
{
	public string Name => name;
}

public static class SettingsExtensions
{
	public static ModuleBuilder AddSettings(this ModuleBuilder builder, JsonSerializerContext context)
	{
		string file = Path.Combine(builder.Host.Environment.ContentRootPath, "appsettings.json");
		using JsonDocument? settings = File.Exists(file) ?
			JsonDocument.Parse(File.ReadAllText(file), new() { CommentHandling = JsonCommentHandling.Skip }) :
			null;
		foreach (CustomAttributeData attribute in context.GetType().GetCustomAttributesData()
			.Where(a => a.AttributeType == typeof(JsonSerializableAttribute)))
		{
			Type type = (Type)attribute.ConstructorArguments[0].Value!;
			if (type.GetCustomAttribute<SettingsSectionAttribute>() is { } section &&
				settings?.RootElement.TryGetProperty(section.Name, out JsonElement json) == true)
			{
				JsonTypeInfo info = context.GetTypeInfo(type)!;
				object values = json.Deserialize(info)!;
				builder.Host.Services.Insert(0, ServiceDescriptor.Singleton(
					typeof(IConfigureOptions<>).MakeGenericType(type),
					Activator.CreateInstance(typeof(Apply<>).MakeGenericType(type), info, values)!));
			}
		}
		return builder;
	}

	private sealed class Apply<T>(JsonTypeInfo info, object values) : IConfigureOptions<T>
		where T : class
	{
		public void Configure(T options)
		{
			foreach (JsonPropertyInfo property in info.Properties)
			{
				property.Set?.Invoke(options, property.Get?.Invoke(values));
			}
		}
	}
}
