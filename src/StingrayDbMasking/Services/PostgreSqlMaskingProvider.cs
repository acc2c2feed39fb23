/*
 * Masks PostgreSQL columns through views. For each masked table it creates a view in a sibling
 * schema named after the table's schema plus "_masked", with masked columns replaced by SQL
 * expressions. It then grants each masked role the view, revokes the base table and puts the
 * masked schema first on the role's search_path. Table and role lists come from catalog queries
 * that skip system schemas, pg_ roles and the generated masking schemas. Preview impersonates a
 * role inside a transaction that is rolled back at the end. All SQL runs through one helper that
 * reads every row plus the column names.
 */
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using StingrayDbMasking.Models;

namespace StingrayDbMasking.Services;

/// <summary>Masking for one database engine: schema, users, scripts and preview.</summary>
public interface IMaskingProvider
{
    DatabaseProviderType Type { get; }

    string DisplayName { get; }

    string MaskingTechnology { get; }

    string Requirements { get; }

    IReadOnlyList<string> SupportedFunctions { get; }

    bool SupportsTransactionalScripts { get; }

    bool SupportsImpersonatedPreview { get; }

    DbConnection CreateConnection(string connectionString);

    Task<IReadOnlyList<TableInfo>> GetSchemaAsync(DbConnection connection, CancellationToken ct);

    Task<IReadOnlyList<string>> GetUsersAsync(DbConnection connection, CancellationToken ct);

    string GenerateScript(MaskingProfile profile, IReadOnlyList<TableInfo> schema, bool remove);

    Task<PreviewResult> PreviewAsync(
        DbConnection connection, MaskingProfile profile, string schema, string table, string? asUser, CancellationToken ct);
}

/// <summary>Masks PostgreSQL columns through views in a schema that masked users read instead of the tables.</summary>
public sealed partial class PostgreSqlMaskingProvider : IMaskingProvider
{
    public DatabaseProviderType Type => DatabaseProviderType.PostgreSql;

    public string DisplayName => "PostgreSQL";

    public string MaskingTechnology => "Masking views";

    public string Requirements => "Rights to create schemas and views, grant on the tables and alter the masked roles.";

    /// <summary>
    /// These are exactly the forms Mask accepts. partial takes a prefix length, a quoted padding
    /// string and a suffix length.
    /// </summary>
    public IReadOnlyList<string> SupportedFunctions { get; } = ["default()", "email()", "partial(prefix,\"padding\",suffix)"];

    public bool SupportsTransactionalScripts => true;

    public bool SupportsImpersonatedPreview => true;

    public DbConnection CreateConnection(string connectionString) => new NpgsqlConnection(connectionString);

    public async Task<IReadOnlyList<TableInfo>> GetSchemaAsync(DbConnection connection, CancellationToken ct)
    {
        // In LIKE the backslash makes the underscore literal, where it would otherwise match any
        // character, so generated view schemas stay out of the list. Ordering by ordinal_position
        // keeps columns in table order, and the generated views follow that order.
        var (_, columns) = await QueryAsync(connection, """
            SELECT table_schema, table_name, column_name, data_type FROM information_schema.columns
            WHERE table_schema NOT IN ('pg_catalog', 'information_schema') AND table_schema NOT LIKE '%\_masked'
            ORDER BY table_schema, table_name, ordinal_position
            """, r => (Schema: r.GetString(0), Table: r.GetString(1), Column: new ColumnInfo(r.GetString(2), r.GetString(3))), ct);
        // GroupBy keeps first-appearance order, so tables come out sorted by schema and then name.
        return [.. columns.GroupBy(c => (c.Schema, c.Table)).Select(t => new TableInfo(t.Key.Schema, t.Key.Table, [.. t.Select(c => c.Column)]))];
    }

    /// <summary>
    /// The escaped underscore drops built-in roles whose names start with pg_.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetUsersAsync(DbConnection connection, CancellationToken ct)
        => (await QueryAsync(connection, @"SELECT rolname FROM pg_roles WHERE rolname NOT LIKE 'pg\_%' ORDER BY 1", r => r.GetString(0), ct)).Rows;

    public string GenerateScript(MaskingProfile profile, IReadOnlyList<TableInfo> schema, bool remove)
    {
        StringBuilder script = new();
        string[] users = [.. profile.MaskedUsers.Select(Quote)];
        // Rules are grouped by table because each table gets exactly one view.
        var tables = profile.Rules.GroupBy(r => (r.Schema, r.Table)).ToList();

        foreach (var rules in tables)
        {
            // For schema public and table customers this yields the view
            // "public_masked"."customers" over the table "public"."customers".
            string masked = Quote(rules.Key.Schema + "_masked"), name = Quote(rules.Key.Table);
            string view = $"{masked}.{name}", table = $"{Quote(rules.Key.Schema)}.{name}";

            if (remove)
            {
                // Removing drops the view and grants the base table back to every masked user,
                // whether or not it had been revoked.
                script.AppendLine($"DROP VIEW IF EXISTS {view};");
                script.AppendJoin("", users.Select(u => $"GRANT SELECT ON {table} TO {u};\n"));
                continue;
            }

            // A table missing from the schema yields no columns, so every rule for it fails the
            // check below.
            List<ColumnInfo> columns = schema.FirstOrDefault(t => (t.Schema, t.Name) == rules.Key)?.Columns ?? [];

            // The first rule whose column is absent raises ColumnNotFound, naming
            // schema.table.column unquoted.
            if (rules.FirstOrDefault(r => columns.All(c => c.Name != r.Column)) is { } missing)
            {
                string column = $"{missing.Schema}.{missing.Table}.{missing.Column}";
                throw new MaskingException($"Column {column} does not exist.", new("ColumnNotFound", [column]));
            }

            string select = string.Join(", ", columns.Select(c => rules.FirstOrDefault(r => r.Column == c.Name) is { } rule
                ? $"{Mask(rule.Function, Quote(c.Name))} AS {Quote(c.Name)}" : Quote(c.Name)));
            script.Append($"CREATE SCHEMA IF NOT EXISTS {masked};\nCREATE OR REPLACE VIEW {view} AS SELECT {select} FROM {table};\n");
            // Each user gets usage on the masked schema and select on the view, and loses select
            // on the base table.
            script.AppendJoin("", users.Select(u =>
                $"GRANT USAGE ON SCHEMA {masked} TO {u};\nGRANT SELECT ON {view} TO {u};\nREVOKE SELECT ON {table} FROM {u};\n"));
        }

        string[] schemas = [.. tables.Select(t => t.Key.Schema).Distinct()];
        // Masked schemas come before the originals, for example "public_masked", "public", so
        // unqualified names resolve to the views first.
        string searchPath = string.Join(", ", schemas.Select(s => Quote(s + "_masked")).Concat(schemas.Select(Quote)));
        script.AppendJoin("", users.Select(u => remove ? $"ALTER ROLE {u} RESET search_path;\n" : $"ALTER ROLE {u} SET search_path = {searchPath};\n"));
        return script.ToString();
    }

    public async Task<PreviewResult> PreviewAsync(
        DbConnection connection, MaskingProfile profile, string schema, string table, string? asUser, CancellationToken ct)
    {
        // set_config with is_local true lasts only until this transaction ends, so the
        // impersonation cannot leak into later use of the connection.
        await using DbTransaction transaction = await connection.BeginTransactionAsync(ct);
        // The masked schema goes first only for users listed in the profile, matching the
        // search_path that apply gives those roles. Other users see the plain schema.
        string searchPath = asUser is not null && profile.MaskedUsers.Contains(asUser) ? $"{Quote(schema + "_masked")}, {Quote(schema)}" : Quote(schema);
        // Both values are passed as parameters. "none" resets the role when no user is given, and
        // the returned row is ignored.
        await QueryAsync(connection, "SELECT set_config('search_path', $1, true), set_config('role', $2, true)", r => 0, ct, searchPath, asUser ?? "none");
        // The table name is unqualified, so it resolves through the search_path just set. Up to 20
        // rows are read as strings, and nulls stay null.
        var (columns, rows) = await QueryAsync(connection, $"SELECT * FROM {Quote(table)} LIMIT 20", r => Enumerable.Range(0, r.FieldCount)
            .Select(i => r.IsDBNull(i) ? null : r.GetValue(i).ToString()).ToList(), ct);
        // Rolling back undoes the local role and search_path settings.
        await transaction.RollbackAsync(ct);
        return new PreviewResult(columns, rows);
    }

    private static async Task<(List<string> Columns, List<T> Rows)> QueryAsync<T>(
        DbConnection connection, string sql, Func<DbDataReader, T> read, CancellationToken ct, params object[] values)
    {
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // The parameters are unnamed and bind positionally to $1, $2 in the order given.
        command.Parameters.AddRange(values.Select(v => new NpgsqlParameter { Value = v }).ToArray());
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        List<T> rows = [];

        while (await reader.ReadAsync(ct))
        {
            rows.Add(read(reader));
        }

        // Column names are read from the reader after the rows, so they are present even when no
        // row came back.
        return ([.. Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)], rows);
    }

    /// <summary>
    /// default() yields a constant regardless of the column's type, and email() keeps only the
    /// first character. For partial(1,"xxx",1), "Alice" becomes "Axxxe". Single quotes in the
    /// padding are doubled for the SQL literal.
    /// </summary>
    private static string Mask(string function, string column) => function switch
    {
        "default()" => "'xxxx'",
        "email()" => $"left({column}::text, 1) || 'XXX@XXXX.com'",
        _ when PartialFunction().Match(function) is { Success: true } m =>
            $"left({column}::text, {m.Groups[1]}) || '{m.Groups[2].Value.Replace("'", "''")}' || right({column}::text, {m.Groups[3]})",
        _ => throw new MaskingException($"Masking function '{function}' is not supported.", new("UnsupportedFunction", [function])),
    };

    /// <summary>
    /// Wraps the identifier in double quotes and doubles any inner quote, so my"tab becomes
    /// "my""tab".
    /// </summary>
    private static string Quote(string identifier) => $"\"{identifier.Replace("\"", "\"\"")}\"";

    /// <summary>
    /// Both lengths must be digits and spaces are allowed only after the commas. The padding
    /// matches greedily up to the last quote before the closing parenthesis.
    /// </summary>
    [GeneratedRegex("""^partial\((\d+), *"(.*)", *(\d+)\)$""")]
    private static partial Regex PartialFunction();
}
