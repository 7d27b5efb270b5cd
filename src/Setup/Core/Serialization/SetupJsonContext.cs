using System.Text.Json.Serialization;
using Setup.Core.Install;

namespace Setup.Core.Serialization;

/// <summary>
/// Source-generated metadata for every type <see cref="StoreAppInstaller"/> reads or writes.
/// </summary>
[JsonSerializable(typeof(StoreAppInstaller.BaseAppsResponse))]
[JsonSerializable(typeof(StoreAppInstaller.Envelope<StoreAppInstaller.BaseAppsResponse>))]
[JsonSerializable(typeof(StoreAppInstaller.InstallGrantDto))]
[JsonSerializable(typeof(StoreAppInstaller.Envelope<StoreAppInstaller.InstallGrantDto>))]
[JsonSerializable(typeof(StoreAppInstaller.InstallRequestDto))]
[JsonSerializable(typeof(StoreAppInstaller.InstallRequestWithVersionDto))]
[JsonSerializable(typeof(StoreAppInstaller.CrpckManifestDto))]
internal partial class SetupJsonContext : JsonSerializerContext
{
}
