using System.Text.Json;
using System.Text.Json.Serialization;
using StingrayDbMasking.Models;

namespace StingrayDbMasking.Remote;

/// <summary>JSON settings of the API, its clients and the profile store.</summary>
public static class RemoteContract
{
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
}

/// <summary>What a provider does and needs.</summary>
public sealed record ProviderInfo(
    DatabaseProviderType Type, string DisplayName, string MaskingTechnology, string Requirements,
    List<string> SupportedFunctions, bool SupportsTransactionalScripts, bool SupportsImpersonatedPreview);

/// <summary>A connection without its connection string.</summary>
public sealed record MaskingConnectionInfo(string Name, DatabaseProviderType Provider);

/// <summary>Whether a connection opens.</summary>
public sealed record ConnectionTestResult(bool Success, string Message);

/// <summary>The script that apply or remove ran and the new status.</summary>
public sealed record ExecutionResponse(string Script, MaskingStatus Status, DateTimeOffset? LastAppliedAt);

/// <summary>Asks for a table's rows as a user sees them.</summary>
public sealed record PreviewRequest(MaskingProfile Profile, string Schema, string Table, string? AsUser);

/// <summary>A profile's new status.</summary>
public sealed record StatusUpdate(MaskingStatus Status, DateTimeOffset? LastAppliedAt);
