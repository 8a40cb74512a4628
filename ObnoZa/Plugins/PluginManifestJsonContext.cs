using ObnoZa.Services;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObnoZa.Plugins;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(DefaultPluginsManifest))]
[JsonSerializable(typeof(List<PluginFilesInfo>))]
[JsonSerializable(typeof(List<PluginFileInfo>))]
internal partial class PluginManifestJsonContext : JsonSerializerContext;
