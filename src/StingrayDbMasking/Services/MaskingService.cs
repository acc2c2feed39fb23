/*
 * Finds a configured connection by name, opens it with a chosen or detected provider, and hands
 * the open connection to a piece of work; every operation that touches a database goes through
 * UseAsync. Schema and user lists are cached per connection name until a refresh is requested, and
 * script generation reads that cache. Apply and remove run the generated script, inside a
 * transaction when the provider supports one, and then set the status only on the profile object
 * passed in.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.Extensions.Options;
using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;

namespace StingrayDbMasking.Services;

/// <summary>The masking engine.</summary>
public interface IMaskingService
{
    IReadOnlyList<IMaskingProvider> Providers { get; }

    Task<IReadOnlyList<MaskingConnection>> GetConnectionsAsync(CancellationToken ct);

    Task<DatabaseProviderType> DetectProviderAsync(string name, CancellationToken ct);

    Task<(bool Success, string Message)> TestConnectionAsync(string name, DatabaseProviderType provider, CancellationToken ct);

    Task<IReadOnlyList<TableInfo>> GetSchemaAsync(string name, DatabaseProviderType provider, bool refresh, CancellationToken ct);

    Task<IReadOnlyList<string>> GetUsersAsync(string name, DatabaseProviderType provider, bool refresh, CancellationToken ct);

    Task<string> GenerateScriptAsync(MaskingProfile profile, bool remove, CancellationToken ct);

    Task<string> ApplyAsync(MaskingProfile profile, CancellationToken ct);

    Task<string> RemoveAsync(MaskingProfile profile, CancellationToken ct);

    Task<PreviewResult> PreviewDataAsync(
        MaskingProfile profile, string schema, string table, string? asUser, CancellationToken ct);
}

/// <summary>Runs the providers over the configured connections; caches schema and users.</summary>
public sealed class MaskingService(IEnumerable<IMaskingProvider> providers, IOptions<StingrayDbMaskingOptions> options) : IMaskingService
{
    /// <summary>
    /// Keyed by connection name alone, so a later call naming another provider for the same
    /// connection still gets the cached list unless refresh is true.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<TableInfo>> schemas = new();
    private readonly ConcurrentDictionary<string, IReadOnlyList<string>> users = new();

    /// <summary>
    /// Copied once. Registration order is the order in which detection tries the providers.
    /// </summary>
    public IReadOnlyList<IMaskingProvider> Providers { get; } = [.. providers];

    public Task<IReadOnlyList<MaskingConnection>> GetConnectionsAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<MaskingConnection>>(options.Value.Connections);

    /// <summary>
    /// Passing default (Auto) makes UseAsync take the connection's configured provider. When that
    /// is also Auto, each provider is tried until one opens, and the work just reports which
    /// provider that was.
    /// </summary>
    public Task<DatabaseProviderType> DetectProviderAsync(string name, CancellationToken ct)
        => UseAsync(name, default, (p, _) => Task.FromResult(p.Type), ct);

    public async Task<(bool Success, string Message)> TestConnectionAsync(string name, DatabaseProviderType provider, CancellationToken ct)
    {
        try
        {
            // On success the message is the provider's display name followed by the server version
            // string, for example "PostgreSQL " plus the version.
            return await UseAsync(name, provider, (p, c) => Task.FromResult((true, $"{p.DisplayName} {c.ServerVersion}")), ct);
        }
        catch (DbException ex)
        {
            // Only DbException becomes a failed result. A MaskingException for an unknown name, or
            // for no provider opening the connection, propagates to the caller.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Without refresh, a cached schema is returned. Otherwise the database is queried and the
    /// result overwrites the cache entry for this name.
    /// </summary>
    public async Task<IReadOnlyList<TableInfo>> GetSchemaAsync(string name, DatabaseProviderType provider, bool refresh, CancellationToken ct)
        => !refresh && schemas.TryGetValue(name, out var schema) ? schema : schemas[name] = await UseAsync(name, provider, (p, c) => p.GetSchemaAsync(c, ct), ct);

    public async Task<IReadOnlyList<string>> GetUsersAsync(string name, DatabaseProviderType provider, bool refresh, CancellationToken ct)
        => !refresh && users.TryGetValue(name, out var roles) ? roles : users[name] = await UseAsync(name, provider, (p, c) => p.GetUsersAsync(c, ct), ct);

    /// <summary>
    /// Builds the script without running it; the profile's status is left untouched.
    /// </summary>
    public Task<string> GenerateScriptAsync(MaskingProfile profile, bool remove, CancellationToken ct) => ScriptAsync(profile, remove, false, ct);

    public Task<string> ApplyAsync(MaskingProfile profile, CancellationToken ct) => ScriptAsync(profile, false, true, ct);

    public Task<string> RemoveAsync(MaskingProfile profile, CancellationToken ct) => ScriptAsync(profile, true, true, ct);

    public Task<PreviewResult> PreviewDataAsync(MaskingProfile profile, string schema, string table, string? asUser, CancellationToken ct)
        => UseAsync(profile.ConnectionName, profile.Provider, (p, c) => p.PreviewAsync(c, profile, schema, table, asUser, ct), ct);

    /// <summary>
    /// remove chooses between the drop script and the create script; run decides whether the script
    /// is executed.
    /// </summary>
    private Task<string> ScriptAsync(MaskingProfile profile, bool remove, bool run, CancellationToken ct)
        => UseAsync(profile.ConnectionName, profile.Provider, async (p, c) =>
        {
            // Passes refresh false, so a column added after the schema was cached is reported as
            // missing until the schema is refreshed. On a cache miss this opens a second
            // connection while c is still open.
            string script = p.GenerateScript(profile, await GetSchemaAsync(profile.ConnectionName, p.Type, false, ct), remove);

            if (run)
            {
                // The transaction is null when the provider cannot run scripts transactionally;
                // the command then runs without one.
                await using DbTransaction? transaction = p.SupportsTransactionalScripts ? await c.BeginTransactionAsync(ct) : null;
                await using DbCommand command = c.CreateCommand();
                (command.CommandText, command.Transaction) = (script, transaction);
                await command.ExecuteNonQueryAsync(ct);
                // Commits only when a transaction exists. If execution throws, this line is never
                // reached and disposing the uncommitted transaction discards the work. The status
                // is set only after success, and remove keeps the previous LastAppliedAt.
                await (transaction?.CommitAsync(ct) ?? Task.CompletedTask);
                (profile.Status, profile.LastAppliedAt) = remove ? (MaskingStatus.Removed, profile.LastAppliedAt) : (MaskingStatus.Applied, DateTimeOffset.UtcNow);
            }

            return script;
        }, ct);

    /// <summary>
    /// Work exceptions always propagate; only failures while opening are skipped, and only in
    /// detection mode.
    /// </summary>
    private async Task<T> UseAsync<T>(string name, DatabaseProviderType type, Func<IMaskingProvider, DbConnection, Task<T>> work, CancellationToken ct)
    {
        // Names are matched exactly and case-sensitively.
        MaskingConnection connection = options.Value.Connections.Find(c => c.Name == name)
            ?? throw new MaskingException($"Connection '{name}' is not configured.", new("ConnectionNotFound", [name]));
        // For example, Auto requested on a connection configured as PostgreSql becomes PostgreSql.
        // Auto on a connection that is itself Auto stays default, which selects detection.
        type = type == default ? connection.Provider : type;

        // If an explicit type matches no registered provider, the loop body never runs and
        // ProviderNotDetected is thrown.
        foreach (IMaskingProvider provider in Providers.Where(p => type == default || p.Type == type))
        {
            await using DbConnection opened = provider.CreateConnection(connection.ConnectionString);

            try
            {
                await opened.OpenAsync(ct);
            }
            catch (DbException) when (type == default)
            {
                // In detection mode a provider that cannot open the connection is skipped. With an
                // explicit type the DbException propagates instead.
                continue;
            }

            // Awaiting inside the using scope keeps the connection open until the work finishes;
            // it is disposed afterwards.
            return await work(provider, opened);
        }

        throw new MaskingException($"No provider opens connection '{name}'.", new("ProviderNotDetected", [name]));
    }
}
