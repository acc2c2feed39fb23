namespace StingrayDbMasking.Models;

/// <summary>Database engine; Auto takes the connection's, else detects it.</summary>
public enum DatabaseProviderType { Auto, PostgreSql }

/// <summary>Whether a profile's masking is in force.</summary>
public enum MaskingStatus { Draft, Applied, Removed }

/// <summary>Columns of a connection masked for some of its users.</summary>
public sealed class MaskingProfile
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public string ConnectionName { get; set; } = "";

    public DatabaseProviderType Provider { get; set; }

    public List<string> MaskedUsers { get; set; } = [];

    public List<MaskingRule> Rules { get; set; } = [];

    public MaskingStatus Status { get; set; }

    public DateTimeOffset? LastAppliedAt { get; set; }
}

/// <summary>Masks one column with a function such as <c>email()</c>.</summary>
public sealed record MaskingRule(string Schema, string Table, string Column, string Function);

/// <summary>An entry of the audit log.</summary>
public sealed class MaskingAuditEntry
{
    public int Id { get; set; }

    public int? ProfileId { get; set; }

    public string Action { get; set; } = "";

    public string User { get; set; } = "";

    public DateTimeOffset Timestamp { get; set; }

    public string? Details { get; set; }
}

/// <summary>A table and its columns.</summary>
public sealed record TableInfo(string Schema, string Name, List<ColumnInfo> Columns);

/// <summary>A column of a table.</summary>
public sealed record ColumnInfo(string Name, string DataType);

/// <summary>Rows of a table as a user sees them.</summary>
public sealed record PreviewResult(List<string> Columns, List<List<string?>> Rows);
