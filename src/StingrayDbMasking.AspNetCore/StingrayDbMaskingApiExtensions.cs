/*
 * Connects the hosted masking engine and profile store to HTTP so the remote Blazor UI can drive
 * them. AddApi registers the API options, the HTTP context accessor and a user accessor that takes
 * the acting user from the request. MapStingrayDbMaskingApi maps one route group whose endpoint
 * filter runs first on every request: it checks the API key in constant time and turns exceptions
 * into problem responses. The endpoints read and write JSON through the Json and Body helpers,
 * which share RemoteContract.JsonOptions. AddApi must configure a key before mapping, or mapping
 * throws while RequireApiKey stays true.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
 
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;
using StingrayDbMasking.Remote;
using StingrayDbMasking.Services;
using StingrayDbMasking.Store;

namespace StingrayDbMasking.AspNetCore;

/// <summary>Options for the hosted StingrayDbMasking management API.</summary>
public sealed class StingrayDbMaskingApiOptions
{
    /// <summary>
    /// Shared secret required in the <c>X-StingrayDbMasking-Key</c> header. When left null/empty,
    /// <see cref="RequireApiKey"/> must be false (e.g. when the app enforces its own authentication).
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>When true (default), requests without the matching API key are rejected.</summary>
    public bool RequireApiKey { get; set; } = true;
}

/// <summary>
/// Hosted API for the <c>StingrayDbMasking.Remote</c> Blazor WebAssembly UI: registration plus
/// endpoints that expose the host's masking engine and profile store over the shared wire contract.
/// </summary>
public static class StingrayDbMaskingApiExtensions
{
    /// <summary>
    /// Adds the hosted management API support. Server-side endpoints act on behalf of the requesting
    /// Blazor user (forwarded in the <c>X-StingrayDbMasking-User</c> header) rather than a fixed
    /// connection principal.
    /// </summary>
    public static StingrayDbMaskingBuilder AddApi(
        this StingrayDbMaskingBuilder builder,
        Action<StingrayDbMaskingApiOptions> configure)
    {
        // The delegate is stored, not run here; it runs when the options value is first resolved,
        // including the read at mapping time.
        builder.Services.Configure(configure);
        // HttpHeaderUserAccessor reads the current request through IHttpContextAccessor, so the
        // accessor has to be registered for it to resolve.
        builder.Services.AddHttpContextAccessor();
        // Registers HttpHeaderUserAccessor as the builder's user accessor, so masking calls are
        // attributed to the requesting user instead of a fixed identity.
        return builder.UseUserAccessor<HttpHeaderUserAccessor>();
    }

    /// <summary>Maps the masking management API under <paramref name="prefix"/> with API-key protection.</summary>
    public static RouteGroupBuilder MapStingrayDbMaskingApi(
        this IEndpointRouteBuilder endpoints, string prefix = "/api/dbmasking")
    {
        // Options are read once while mapping so that a missing key fails at startup, not on the
        // first request.
        StingrayDbMaskingApiOptions options =
            endpoints.ServiceProvider.GetRequiredService<IOptions<StingrayDbMaskingApiOptions>>().Value;
        
        // A whitespace-only key counts as missing here, although KeyMatches only rejects null or
        // empty.
        if (options.RequireApiKey && string.IsNullOrWhiteSpace(options.ApiKey))
        {
            throw new InvalidOperationException(
                "StingrayDbMasking API key is not configured. Call .AddApi(o => o.ApiKey = ...) or set " +
                "RequireApiKey = false and protect the endpoints yourself.");
        }

        // Excluding the group from descriptions leaves these management routes out of generated
        // API metadata.
        RouteGroupBuilder group = endpoints.MapGroup(prefix).ExcludeFromDescription();

        group.AddEndpointFilter(async (context, next) =>
        {
            // The filter reads options from each request's services instead of reusing the
            // instance captured at mapping time.
            StingrayDbMaskingApiOptions current = context.HttpContext.RequestServices
                .GetRequiredService<IOptions<StingrayDbMaskingApiOptions>>().Value;
            
            if (current.RequireApiKey)
            {
                // A missing header yields an empty string, which KeyMatches rejects.
                var provided = context.HttpContext.Request.Headers["X-StingrayDbMasking-Key"].ToString();
                
                if (!KeyMatches(provided, current.ApiKey))
                {
                    return Results.Problem(
                        title: "Invalid or missing StingrayDbMasking API key.", statusCode: StatusCodes.Status401Unauthorized);
                }
            }

            // The key check stays outside this try, so a 401 is returned directly and never
            // becomes a 400 or 500.
            try
            {
                return await next(context);
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException
                                       or DbException or NotSupportedException or ArgumentException)
            {
                // Expected, user-actionable failures (masking refused, driver error, bad input):
                // surface the original message as a 400 instead of a generic 500 in the UI.
                Dictionary<string, object?>? extensions = ex is IMaskingError maskingError
                    ? new Dictionary<string, object?> { ["code"] = maskingError.Error.Code, ["args"] = maskingError.Error.Args }
                    : null;
                
                // For IMaskingError exceptions, the code and args travel in the problem
                // extensions, so the UI can rebuild the message; other exceptions send only their
                // text.
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest, title: "Masking operation failed.", extensions: extensions);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellations are excluded by the filter above and pass through unlogged;
                // everything else is logged under the "StingrayDbMasking.Api" category before
                // returning 500.
                context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>()
                    .CreateLogger("StingrayDbMasking.Api").LogError(ex, "Unhandled masking API error");
                
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status500InternalServerError, title: "Masking operation failed.");
            }
        });

        // ---- masking engine ----

        group.MapGet("providers", (IMaskingService masking) => Json(
            masking.Providers.Select(p => new ProviderInfo(
                p.Type, p.DisplayName, p.MaskingTechnology, p.Requirements,
                p.SupportedFunctions.ToList(), p.SupportsTransactionalScripts,
                p.SupportsImpersonatedPreview)).ToList()));

        // Connections are reduced to name and provider before serializing.
        group.MapGet("connections", async (IMaskingService masking, CancellationToken ct) => Json(
            (await masking.GetConnectionsAsync(ct)).Select(c => new 
            MaskingConnectionInfo(c.Name, c.Provider)).ToList()));

        group.MapGet("connections/{name}/provider", async (
            string name, IMaskingService masking, CancellationToken ct) => Json(await masking.DetectProviderAsync(name, ct)));

        // The provider is an optional query value; when it is absent, the enum's default value is
        // passed. The switch deconstructs the returned pair into a ConnectionTestResult.
        group.MapPost("connections/{name}/test", async (
            string name, DatabaseProviderType? provider, IMaskingService masking, CancellationToken ct)
            => (await masking.TestConnectionAsync(name, provider ?? default, ct)) switch
        {
            var (success, message) => Json(new ConnectionTestResult(success, message))
        });

        // The refresh query flag defaults to false, so a plain GET passes false and
        // "?refresh=true" passes true to GetSchemaAsync.
        group.MapGet("connections/{name}/schema", async (
            string name, DatabaseProviderType? provider, bool? refresh, IMaskingService masking,
            CancellationToken ct) => Json(await masking.GetSchemaAsync(
                name, provider ?? default, refresh ?? false, ct)));

        group.MapGet("connections/{name}/users", async (
            string name, DatabaseProviderType? provider, bool? refresh, IMaskingService masking,
            CancellationToken ct) => Json(await masking.GetUsersAsync(
                name, provider ?? default, refresh ?? false, ct)));

        // The remove query flag is passed to GenerateScriptAsync, and it defaults to false when
        // absent.
        group.MapPost("script", async (HttpRequest request, bool? remove, IMaskingService masking, CancellationToken ct)
            => Json(await masking.GenerateScriptAsync(await Body<MaskingProfile>(request, ct), remove ?? false, ct)));

        group.MapPost("apply", async (HttpRequest request, IMaskingService masking, CancellationToken ct) =>
        {
            MaskingProfile profile = await Body<MaskingProfile>(request, ct);
            
            // Arguments are evaluated left to right, so profile.Status and LastAppliedAt are read
            // after ApplyAsync completes and include any changes it made to the deserialized
            // profile.
            return Json(new ExecutionResponse(
                await masking.ApplyAsync(profile, ct), profile.Status, profile.LastAppliedAt));
        });

        group.MapPost("remove", async (HttpRequest request, IMaskingService masking, CancellationToken ct) =>
        {
            MaskingProfile profile = await Body<MaskingProfile>(request, ct);

            // As with apply, the status fields are read after RemoveAsync has finished with the
            // profile.
            return Json(new ExecutionResponse(
                await masking.RemoveAsync(profile, ct), profile.Status, profile.LastAppliedAt));
        });

        group.MapPost("preview", async (HttpRequest request, IMaskingService masking, CancellationToken ct) =>
        {
            // The preview body bundles the profile with the schema, table and user to preview as,
            // which are passed on unchanged.
            PreviewRequest body = await Body<PreviewRequest>(request, ct);
            
            return Json(await masking.PreviewDataAsync(
                body.Profile, body.Schema, body.Table, body.AsUser, ct));
        });

        // ---- profile store ----

        group.MapGet("profiles", async (IMaskingProfileStore store, CancellationToken ct)
            => Json(await store.GetProfilesAsync(ct)));

        // The int constraint means a non-numeric id does not match this route at all.
        group.MapGet("profiles/{id:int}", async (int id, IMaskingProfileStore store, CancellationToken ct)
            => Json(await store.GetProfileAsync(id, ct)));

        group.MapGet("profiles/by-name/{name}", async (string name, IMaskingProfileStore store, CancellationToken ct)
            => Json(await store.GetProfileByNameAsync(name, ct)));

        // The response is whatever SaveProfileAsync returns, rather than the posted body.
        group.MapPost("profiles", async (HttpRequest request, IMaskingProfileStore store, CancellationToken ct)
            => Json(await store.SaveProfileAsync(await Body<MaskingProfile>(request, ct), ct)));

        group.MapDelete("profiles/{id:int}", async (int id, IMaskingProfileStore store, CancellationToken ct) =>
        {
            await store.DeleteProfileAsync(id, ct);
            // Delete returns 204 with no body once the store call completes.
            return Results.NoContent();
        });

        group.MapPut("profiles/{id:int}/status", async (
            int id, HttpRequest request, IMaskingProfileStore store, CancellationToken ct) =>
        {
            // The status and last-applied time come from the body, while the profile id comes from
            // the route.
            StatusUpdate update = await Body<StatusUpdate>(request, ct);
            await store.UpdateStatusAsync(id, update.Status, update.LastAppliedAt, ct);
            return Results.NoContent();
        });

        group.MapPost("audit", async (HttpRequest request, IMaskingProfileStore store, CancellationToken ct) =>
        {
            await store.AddAuditAsync(await Body<MaskingAuditEntry>(request, ct), ct);
            return Results.NoContent();
        });

        // The take value is clamped: absent gives 200, 0 gives 1 and 5000 gives 1000; profileId is
        // passed through as given, null included.
        group.MapGet("audit", async (int? profileId, int? take, IMaskingProfileStore store, CancellationToken ct)
            => Json(await store.GetAuditAsync(profileId, Math.Clamp(take ?? 200, 1, 1000), ct)));

        return group;
    }

    /// <summary>
    /// Every response uses the shared contract options, so the client deserializes with the same
    /// settings.
    /// </summary>
    private static IResult Json<T>(T value) => Results.Json(value, RemoteContract.JsonOptions);

    /// <summary>
    /// A body that deserializes to null, such as the JSON literal null, throws FormatException,
    /// which the group filter reports as a 400.
    /// </summary>
    private static async Task<T> Body<T>(HttpRequest request, CancellationToken ct)
        => await request.ReadFromJsonAsync<T>(RemoteContract.JsonOptions, ct)
           ?? throw new FormatException("The request body is empty.");

    /// <summary>
    /// Either value being null or empty fails the check. FixedTimeEquals compares the UTF-8 bytes
    /// in time that does not depend on where they first differ, and returns false when the lengths
    /// differ.
    /// </summary>
    private static bool KeyMatches(string? provided, string? expected)
        => !string.IsNullOrEmpty(provided) && !string.IsNullOrEmpty(expected)
           && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(provided), Encoding.UTF8.GetBytes(expected));
}

/// <summary>
/// Resolves the acting user from the authentication principal when available and otherwise from the
/// Blazor UI's <c>X-StingrayDbMasking-User</c> header (URL-encoded).
/// </summary>
public sealed class HttpHeaderUserAccessor(IHttpContextAccessor accessor) : IMaskingUserAccessor
{
    /// <summary>
    /// The order of precedence is the authenticated identity name, then the name, unique_name,
    /// email and sub claims, then the URL-decoded header (for example "a%20b" becomes "a b"), and
    /// finally the literal "api".
    /// </summary>
    public Task<string> GetCurrentUserAsync()
    {
        var context = accessor.HttpContext;
        // Outside a request, the context is null, every lookup short-circuits and the result is
        // "api".
        System.Security.Principal.IIdentity? identity = context?.User.Identity;
        
        if (identity is { IsAuthenticated: true })
        {
            string? name = identity.Name
                ?? context!.User.FindFirst("name")?.Value
                ?? context.User.FindFirst("unique_name")?.Value
                ?? context.User.FindFirst("email")?.Value
                ?? context.User.FindFirst("sub")?.Value;
            
            // An authenticated principal with no usable name falls through to the header instead
            // of returning an empty user.
            if (!string.IsNullOrEmpty(name))
            {
                return Task.FromResult(name);
            }
        }

        // An absent header gives an empty string, which selects the "api" fallback.
        string? header = context?.Request.Headers["X-StingrayDbMasking-User"].ToString();
        
        return Task.FromResult(
            !string.IsNullOrEmpty(header) ? 
            Uri.UnescapeDataString(header) : 
            "api");
    }
}
