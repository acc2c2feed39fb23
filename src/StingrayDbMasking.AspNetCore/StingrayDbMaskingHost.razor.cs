using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using StingrayDbMasking.Blazor;

namespace StingrayDbMasking.AspNetCore;

/// <summary>
/// Root component that hosts the <c>StingrayDbMasking.Blazor</c> UI inside a
/// standalone Blazor Web page: it renders its own <c>&lt;html&gt;</c> document with a
/// <c>&lt;base&gt;</c> tag (so the UI's relative endpoint calls resolve under the mount path),
/// the configured stylesheets and scripts, the framework script, and a <see cref="Router"/> whose pages use
/// <see cref="StingrayDbMaskingStandaloneLayout"/> unless another layout is configured.
/// </summary>
public partial class StingrayDbMaskingHost : ComponentBase
{
    /// <summary>The current HTTP context.</summary>
    [CascadingParameter]
    public HttpContext? HttpContext { get; set; }

    /// <summary>Customisation of the hosted UI.</summary>
    [Parameter]
    public StingrayDbMaskingUiOptions Options { get; set; } = new();

    // App-relative base path (PathBase + trailing slash) so relative URLs resolve under the mount
    // path and through any reverse-proxy path prefix.
    private string BaseHref => (HttpContext?.Request.PathBase.Value ?? "").TrimEnd('/') + "/";
}
