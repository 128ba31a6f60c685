/*
 * Finds estimate database files in one data folder and reads them read-only into an in-memory
 * tree. ResolveDb turns a user-supplied name into a path through ListDbFiles. Load then opens that
 * file, builds a SELECT that tolerates missing columns, links the rows into parent and child
 * lists, sorts them, reads the rounding mode and runs AmountCalculator on every root.
 * LoadMaterials reads the material price table from the same kind of file. Each call opens and
 * disposes its own connection, so the folder path is the only shared state.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace MitsumoriHelper.Mcp;

public sealed class DataStore
{
    public string DataDir { get; }

    public DataStore(string dataDir)
    {
        // Resolved once against the current directory; every later call uses this absolute path.
        DataDir = Path.GetFullPath(dataDir);
    }

    /// <summary>データフォルダ直下の .db ファイル（見積ファイル）一覧。</summary>
    public List<string> ListDbFiles()
    {
        if (!Directory.Exists(DataDir))
            throw new ToolException(
                $"データフォルダが見つかりません: {DataDir}\n" +
                "Claude Desktop の拡張機能の設定で、見積ヘルパーのデータフォルダを指定してください。");
        // Only the top level is searched, and names are sorted with the current culture so
        // candidate lists come out in a stable order.
        return Directory.GetFiles(DataDir, "*.db", SearchOption.TopDirectoryOnly)
            .OrderBy(f => Path.GetFileName(f), StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// 指定された名前（拡張子なし）から DB ファイルパスを解決する。
    /// 複数ある場合は完全一致 → 部分一致の順で探し、なければ例外を返す。
    /// </summary>
    public string ResolveDb(string? name)
    {
        var files = ListDbFiles();
        if (files.Count == 0)
            throw new ToolException($"データフォルダに .db ファイルがありません: {DataDir}");

        // With no name, a single file is chosen automatically; otherwise the caller must pick from
        // the listed candidates.
        if (string.IsNullOrWhiteSpace(name))
        {
            if (files.Count == 1) return files[0];
            throw new ToolException(
                "データベース（db）を指定してください。候補: " +
                string.Join("、", files.Select(Path.GetFileNameWithoutExtension)));
        }

        // The extension is stripped and both sides are normalized, so "A邸.db", "ａ邸" and "A 邸" all
        // give the key "a邸".
        string key = Text.Normalize(Path.GetFileNameWithoutExtension(name.Trim()));
        var exact = files.Where(f => Text.Normalize(Path.GetFileNameWithoutExtension(f)) == key).ToList();
        // A match counts only when it is unique; several exact hits fall through to the partial
        // search, which then also finds several and throws.
        if (exact.Count == 1) return exact[0];
        var partial = files.Where(f => Text.Normalize(Path.GetFileNameWithoutExtension(f)).Contains(key)).ToList();
        // For example, the key 邸 matches both A邸 and A邸改修, so it is ambiguous and ends in the
        // exception below.
        if (partial.Count == 1) return partial[0];

        throw new ToolException(
            $"データベース「{name}」が見つかりません。候補: " +
            string.Join("、", files.Select(Path.GetFileNameWithoutExtension)));
    }

    public static SqliteConnection OpenReadOnly(string path)
    {
        // Pooling is off, so the file is released as soon as the connection is disposed; the
        // caller owns the returned connection and must dispose it.
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 5,
        };
        var con = new SqliteConnection(csb.ToString());
        con.Open();
        return con;
    }

    public EstimateBook Load(string path)
    {
        using var con = OpenReadOnly(path);
        bool hasCustomers = TableExists(con, "m_customer");
        var cols = Columns(con, "estimate_nodes");

        // 古いスキーマにない列があっても読めるようにする
        string Col(string c, string fallback) => cols.Contains(c) ? "n." + c : fallback;

        // Each optional column is replaced by a literal default when absent, which keeps the
        // ordinals read below fixed; the customer name is joined only when both the customer table
        // and customer_id exist, and NULL is selected otherwise.
        string sql = $@"
SELECT n.id, n.parent_id, n.level, n.sort_order, n.name,
       {Col("specification", "''")}, {Col("quantity", "0")}, {Col("unit", "''")}, {Col("estimate_unit_price", "0")},
       {Col("actual_quantity", "0")}, {Col("actual_unit", "''")}, {Col("actual_unit_price", "0")},
       {Col("remarks", "''")}, {Col("execution_remarks", "''")}, {Col("memo", "''")},
       {Col("is_hierarchy", "0")}, {Col("is_subtotal", "0")}, {Col("is_expense", "0")}, {Col("scale_by_quantity", "0")},
       {Col("estimate_id", "NULL")}, {Col("issue_date", "NULL")}, {Col("submission_date", "NULL")}, {Col("delivery_date", "NULL")},
       {Col("tax_rate", "10")}, {Col("project_location", "''")},
       {(hasCustomers && cols.Contains("customer_id") ? "c.name" : "NULL")},
       {Col("conditions_text", "NULL")}, {Col("cover_remarks", "''")}
FROM estimate_nodes n
{(hasCustomers && cols.Contains("customer_id") ? "LEFT JOIN m_customer c ON c.id = n.customer_id" : "")}
ORDER BY n.parent_id, n.sort_order, n.id";

        var nodes = new Dictionary<long, EstimateNode>();
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = sql;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // The ordinals must match the SELECT list above; numbers pass through double
                // before decimal, and a flag column counts as true when nonzero.
                var node = new EstimateNode
                {
                    Id = r.GetInt64(0),
                    ParentId = r.IsDBNull(1) ? null : r.GetInt64(1),
                    Level = r.GetInt32(2),
                    SortOrder = r.GetInt32(3),
                    Name = Str(r, 4),
                    Spec = Str(r, 5),
                    Qty = Dec(r, 6),
                    Unit = Str(r, 7),
                    EstPrice = Dec(r, 8),
                    ActQty = Dec(r, 9),
                    ActUnit = Str(r, 10),
                    ActPrice = Dec(r, 11),
                    Remarks = Str(r, 12),
                    ExecRemarks = Str(r, 13),
                    Memo = Str(r, 14),
                    IsHierarchy = Dbl(r, 15) != 0,
                    IsSubtotal = Dbl(r, 16) != 0,
                    IsExpense = Dbl(r, 17) != 0,
                    ScaleByQty = Dbl(r, 18) != 0,
                    EstimateNo = NStr(r, 19),
                    IssueDate = NStr(r, 20),
                    SubmissionDate = NStr(r, 21),
                    DeliveryDate = NStr(r, 22),
                    TaxRate = r.IsDBNull(23) ? 10m : Dec(r, 23),
                    Location = Str(r, 24),
                    CustomerName = NStr(r, 25),
                    Conditions = NStr(r, 26),
                    CoverRemarks = Str(r, 27),
                };
                // A repeated id overwrites the earlier row.
                nodes[node.Id] = node;
            }
        }

        var roots = new List<EstimateNode>();
        foreach (var n in nodes.Values)
        {
            // Rows whose parent id is null or not present in the file become roots instead of
            // being dropped.
            if (n.ParentId is long pid && nodes.TryGetValue(pid, out var parent))
            {
                n.Parent = parent;
                parent.Children.Add(n);
            }
            else
            {
                roots.Add(n);
            }
        }
        // 表示・計算はすべて sort_order 順で行う
        foreach (var n in nodes.Values)
            n.Children.Sort((a, b) => a.SortOrder != b.SortOrder ? a.SortOrder.CompareTo(b.SortOrder) : a.Id.CompareTo(b.Id));
        // Ties on sort_order are broken by id so the order is deterministic; subtotal and expense
        // calculation depend on this order.
        roots.Sort((a, b) => a.SortOrder != b.SortOrder ? a.SortOrder.CompareTo(b.SortOrder) : a.Id.CompareTo(b.Id));

        // Defaults to 0, round half away from zero, when the settings table, the key or a parsable
        // text value is missing.
        int roundMode = 0;
        if (TableExists(con, "app_settings"))
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT value FROM app_settings WHERE key = 'opt.amount.round_mode'";
            if (cmd.ExecuteScalar() is string s && int.TryParse(s, out var m)) roundMode = m;
        }

        var book = new EstimateBook { FilePath = path, Nodes = nodes, Roots = roots, AmountRoundMode = roundMode };
        // Calculation runs only after linking and sorting, because subtotal and expense rows
        // depend on sibling order.
        foreach (var root in roots)
            AmountCalculator.Calculate(root, roundMode);
        return book;
    }

    public List<MaterialRow> LoadMaterials(string path)
    {
        using var con = OpenReadOnly(path);
        // A file without the material table gives an empty list, not an error.
        if (!TableExists(con, "m_material")) return new();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT code, trade, category, name, spec, unit, unit_price, supplier, remarks
                            FROM m_material ORDER BY sort_order, id";
        using var r = cmd.ExecuteReader();
        var list = new List<MaterialRow>();
        while (r.Read())
            list.Add(new MaterialRow(Str(r, 0), Str(r, 1), Str(r, 2), Str(r, 3), Str(r, 4), Str(r, 5), Dbl(r, 6), Str(r, 7), Str(r, 8)));
        return list;
    }

    // ---------------------------------------------------------------- helpers

    private static bool TableExists(SqliteConnection con, string table)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$t";
        cmd.Parameters.AddWithValue("$t", table);
        // The name is passed as a parameter, and any returned row means the table exists.
        return cmd.ExecuteScalar() != null;
    }

    private static HashSet<string> Columns(SqliteConnection con, string table)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = con.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info(\"{table}\")";
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetString(1));
        if (set.Count == 0)
            throw new ToolException($"このファイルは見積ヘルパーのデータではないようです（{table} テーブルがありません）。");
        return set;
    }

    /// <summary>
    /// Str returns "" for NULL, NStr keeps null, and Dec and Dbl return 0; values are converted
    /// with the invariant culture.
    /// </summary>
    private static string Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? "";
    private static string? NStr(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
    private static decimal Dec(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0m : (decimal)Convert.ToDouble(r.GetValue(i), CultureInfo.InvariantCulture);
    private static double Dbl(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToDouble(r.GetValue(i), CultureInfo.InvariantCulture);
}
