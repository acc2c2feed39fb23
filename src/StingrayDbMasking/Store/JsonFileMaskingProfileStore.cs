/*
 * Persists profiles and the audit log as one JSON document at the configured path. Each call
 * rereads the whole file and each change rewrites it, all under one lock, so calls on this
 * instance run one at a time. Profile and audit ids are assigned here, and audit entries are
 * stamped with the user from the injected accessor and the current UTC time.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;
using StingrayDbMasking.Remote;
using StingrayDbMasking.Services;

namespace StingrayDbMasking.Store;

/// <summary>Keeps the masking profiles and the audit log.</summary>
public interface IMaskingProfileStore
{
    Task<IReadOnlyList<MaskingProfile>> GetProfilesAsync(CancellationToken ct);

    Task<MaskingProfile?> GetProfileAsync(int id, CancellationToken ct);

    Task<MaskingProfile?> GetProfileByNameAsync(string name, CancellationToken ct);

    Task<MaskingProfile> SaveProfileAsync(MaskingProfile profile, CancellationToken ct);

    Task DeleteProfileAsync(int id, CancellationToken ct);

    Task UpdateStatusAsync(int id, MaskingStatus status, DateTimeOffset? lastAppliedAt, CancellationToken ct);

    Task AddAuditAsync(MaskingAuditEntry entry, CancellationToken ct);

    Task<IReadOnlyList<MaskingAuditEntry>> GetAuditAsync(int? profileId, int take, CancellationToken ct);
}

/// <summary>Keeps the profiles and the audit log in one JSON file.</summary>
public sealed class JsonFileMaskingProfileStore(IOptions<StingrayDbMaskingOptions> options, IMaskingUserAccessor users)
    : IMaskingProfileStore
{
    /// <summary>
    /// Serializes this instance's calls; the registration makes the store a singleton.
    /// </summary>
    private readonly Lock gate = new();

    /// <summary>
    /// Returned objects are freshly deserialized, so changing them alters nothing on disk until
    /// they are saved.
    /// </summary>
    public Task<IReadOnlyList<MaskingProfile>> GetProfilesAsync(CancellationToken ct) => UseAsync<IReadOnlyList<MaskingProfile>>(false, d => d.Profiles);

    public Task<MaskingProfile?> GetProfileAsync(int id, CancellationToken ct) => UseAsync(false, d => d.Profiles.Find(p => p.Id == id));

    public Task<MaskingProfile?> GetProfileByNameAsync(string name, CancellationToken ct) => UseAsync(false, d => d.Profiles.Find(p => p.Name == name));

    public Task<MaskingProfile> SaveProfileAsync(MaskingProfile profile, CancellationToken ct) => UseAsync(true, d =>
    {
        // Id 0 means new and takes the highest existing id plus one, or 1 when the store is empty,
        // since DefaultIfEmpty supplies 0. Existing ids 1 and 3 give 4.
        profile.Id = profile.Id == 0 ? d.Profiles.Select(p => p.Id).DefaultIfEmpty().Max() + 1 : profile.Id;
        // The index is taken before removal so a replaced profile keeps its place. New ids,
        // including a nonzero id not yet stored, are appended.
        int index = d.Profiles.FindIndex(p => p.Id == profile.Id);
        d.Profiles.RemoveAll(p => p.Id == profile.Id);
        d.Profiles.Insert(index < 0 ? d.Profiles.Count : index, profile);
        return profile;
    });

    /// <summary>
    /// An unknown id removes nothing, but the file is still rewritten.
    /// </summary>
    public Task DeleteProfileAsync(int id, CancellationToken ct) => UseAsync(true, d => d.Profiles.RemoveAll(p => p.Id == id));

    public Task UpdateStatusAsync(int id, MaskingStatus status, DateTimeOffset? lastAppliedAt, CancellationToken ct) => UseAsync(true, d =>
    {
        MaskingProfile? profile = d.Profiles.Find(p => p.Id == id);
        // An unknown id changes nothing.
        profile?.Status = status;
        profile?.LastAppliedAt = lastAppliedAt;
        return profile;
    });

    public async Task AddAuditAsync(MaskingAuditEntry entry, CancellationToken ct)
    {
        (entry.User, entry.Timestamp) = (await users.GetCurrentUserAsync(), DateTimeOffset.UtcNow);
        // The user is fetched before this call because a lock cannot be held across an await.
        await UseAsync(true, d =>
        {
            // Two stored entries make the next id 3. Ids follow insertion order, which
            // GetAuditAsync uses to return the newest first.
            entry.Id = d.Audit.Count + 1;
            d.Audit.Add(entry);
            return entry;
        });
    }

    /// <summary>
    /// Filters by profile when one is given, then orders newest first, then takes at most take
    /// entries.
    /// </summary>
    public Task<IReadOnlyList<MaskingAuditEntry>> GetAuditAsync(int? profileId, int take, CancellationToken ct) => UseAsync<IReadOnlyList<MaskingAuditEntry>>(
        false, d => [.. d.Audit.Where(a => profileId is null || a.ProfileId == profileId).OrderByDescending(a => a.Id).Take(take)]);

    private Task<T> UseAsync<T>(bool save, Func<Data, T> work)
    {
        string path = options.Value.ProfileStorePath;

        lock (gate)
        {
            // A missing file means empty lists. The store uses the same JSON options as the API,
            // with camelCase names and string enums.
            Data data = File.Exists(path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(path), RemoteContract.JsonOptions)! : new([], []);
            T result = work(data);

            if (save)
            {
                File.WriteAllText(path, JsonSerializer.Serialize(data, RemoteContract.JsonOptions));
            }

            // The work has already run synchronously; only its result is wrapped in a task.
            return Task.FromResult(result);
        }
    }

    private sealed record Data(List<MaskingProfile> Profiles, List<MaskingAuditEntry> Audit);
}
