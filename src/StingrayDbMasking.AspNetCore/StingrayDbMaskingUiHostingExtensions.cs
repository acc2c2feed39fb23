using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using StingrayDbMasking.Blazor;


namespace StingrayDbMasking.AspNetCore;

/// <summary>Options for hosting the StingrayDbMasking UI.</summary>
public sealed class StingrayDbMaskingUiOptions
{
    /// <summary>
    /// Layout the hosted UI renders in. Must live in a referenced Razor class library or in the
    /// application itself. Null keeps the isolated <see cref="StingrayDbMaskingStandaloneLayout"/>.
    /// </summary>
    public Type? Layout { get; set; }

    /// <summary>
    /// Razor component rendered into the hosted document's <c>&lt;head&gt;</c> (title, meta tags,
    /// theme colors). Must live in a referenced Razor class library or in the application itself.
    /// </summary>
    public Type? Head { get; set; }

    /// <summary>Stylesheet URLs injected after the UI's own styles, e.g. a consuming 
    /// application's override sheet.</summary>
    public List<string> Stylesheets { get; } = [];

    /// <summary>Script URLs loaded in the hosted document head.</summary>
    public List<string> Scripts { get; } = [];
}

/// <summary>
/// Hosts the StingrayDbMasking Blazor UI as a self-contained page (no parent layout) at /dbmasking.
/// </summary>
public static class StingrayDbMaskingUiHostingExtensions
{
    /// <summary>
    /// Maps the UI under <c>/dbmasking</c>. Call before MapRazorComponents. The component requires
    /// the library's interactive assets (<see cref="AddStingrayDbMaskingUi"/>) and, for anything
    /// beyond browsing, an <see cref="IMaskingService"/> — use <see cref="StingrayDbMaskingApiExtensions"/>
    /// to get one that acts on behalf of the browser user.
    /// </summary>
    public static RouteGroupBuilder MapStingrayDbMaskingUi(
        this IEndpointRouteBuilder endpoints, Action<StingrayDbMaskingUiOptions>? configure = null)
    {
        var options = new StingrayDbMaskingUiOptions();
        configure?.Invoke(options);

        RouteGroupBuilder group = endpoints.MapGroup("/dbmasking");

        group.MapGet("", () => new RazorComponentResult<StingrayDbMaskingHost>(
            new Dictionary<string, object?>
            {
                [nameof(StingrayDbMaskingHost.Options)] = options
            })).WithOrder(-1).ExcludeFromDescription();
        
        group.MapGet("{**path}", () => new RazorComponentResult<StingrayDbMaskingHost>(
            new Dictionary<string, object?>
            {
                [nameof(StingrayDbMaskingHost.Options)] = options
            })).WithOrder(-1).ExcludeFromDescription();

        return group;
    }

    /// <summary>Registers the UI component assembly for interactive rendering.</summary>
    public static RazorComponentsEndpointConventionBuilder AddStingrayDbMaskingUi(
        this RazorComponentsEndpointConventionBuilder builder)
        => builder.AddAdditionalAssemblies(StingrayDbMaskingUi.Assembly);
}
