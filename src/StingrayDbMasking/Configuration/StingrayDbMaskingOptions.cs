using Microsoft.Extensions.DependencyInjection;
using StingrayDbMasking.Models;
using StingrayDbMasking.Services;
using StingrayDbMasking.Store;

namespace StingrayDbMasking.Configuration;

/// <summary>Options of the masking engine and the profile store.</summary>
public sealed class StingrayDbMaskingOptions
{
    public List<MaskingConnection> Connections { get; set; } = [];

    public string ProfileStorePath { get; set; } = "dbmasking-profiles.json";
}

/// <summary>A named database connection that profiles mask.</summary>
public sealed class MaskingConnection
{
    public string Name { get; set; } = "";

    public string ConnectionString { get; set; } = "";

    public DatabaseProviderType Provider { get; set; }
}

/// <summary>Returned by AddStingrayDbMasking to add to the registration.</summary>
public sealed class StingrayDbMaskingBuilder(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;

    public StingrayDbMaskingBuilder UseUserAccessor<T>() where T : class, IMaskingUserAccessor
    {
        Services.AddSingleton<IMaskingUserAccessor, T>();
        return this;
    }
}

/// <summary>Registers the masking engine and the profile store.</summary>
public static class StingrayDbMaskingServiceCollectionExtensions
{
    public static StingrayDbMaskingBuilder AddStingrayDbMasking(this IServiceCollection services, Action<StingrayDbMaskingOptions> configure)
    {
        services.Configure(configure);
        services.AddSingleton<IMaskingProvider, PostgreSqlMaskingProvider>();
        services.AddSingleton<IMaskingService, MaskingService>();
        services.AddSingleton<IMaskingProfileStore, JsonFileMaskingProfileStore>();
        return new StingrayDbMaskingBuilder(services);
    }
}
