namespace StingrayDbMasking.Services;

/// <summary>Names the user on whose behalf the store records audit entries.</summary>
public interface IMaskingUserAccessor
{
    Task<string> GetCurrentUserAsync();
}
