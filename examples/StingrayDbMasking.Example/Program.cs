/*
 * Hosts the masking engine together with its HTTP API and interactive server UI. Connections and
 * the profile store path are bound from the StingrayDbMasking configuration section, and the API
 * key comes from its ApiKey entry.
 */
using StingrayDbMasking.AspNetCore;
using StingrayDbMasking.Configuration;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddStingrayDbMasking(o => builder.Configuration.GetSection("StingrayDbMasking").Bind(o))
    .AddApi(o => o.ApiKey = builder.Configuration["StingrayDbMasking:ApiKey"]);

var app = builder.Build();

app.UseAntiforgery();
app.MapStaticAssets();
app.MapStingrayDbMaskingApi();
app.MapStingrayDbMaskingUi();
app.MapRazorComponents<StingrayDbMaskingHost>().AddInteractiveServerRenderMode().AddStingrayDbMaskingUi();

app.Run();

/// <summary>The example app.</summary>
public partial class Program;
