namespace StingrayDbMasking.Services;

/// <summary>A user-actionable masking fault, by code and arguments.</summary>
public sealed record MaskingError(string Code, string[] Args);

/// <summary>An exception that carries a <see cref="MaskingError"/>.</summary>
public interface IMaskingError
{
    MaskingError Error { get; }
}

/// <summary>Thrown for faults the user can mend: unknown connection, column or function.</summary>
public sealed class MaskingException(string message, MaskingError error) : InvalidOperationException(message), IMaskingError
{
    public MaskingError Error { get; } = error;
}
