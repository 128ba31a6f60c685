/*
 * Exposes read-only lookups over estimate databases and their material masters as six named tools,
 * each registered with a JSON Schema for its arguments and a handler that turns a JsonObject of
 * arguments into Markdown text. Handlers resolve databases through DataStore, either one named
 * file or every .db file when db is omitted. They then walk the in-memory EstimateNode tree of
 * each EstimateBook, where roots are estimates, groups are hierarchy levels, and other nodes are
 * items, subtotals or expense rows. FindEstimate is shared by the outline and item-search tools.
 * Caller-facing errors are raised as ToolException, while files that fail to load are logged and
 * skipped during all-database scans.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace MitsumoriHelper.Mcp;

/// <summary>
/// 見積ヘルパーのデータを参照するツール。見積明細・材料マスタを直接検索する。
/// 読み取り専用。内訳は「階層」と呼び、メモリ上で検索・集計する。
/// </summary>
public sealed class EstimateTools
{
    /// <summary>
    /// The only state of this class; every tool resolves and loads books through it on each call.
    /// </summary>
    private readonly DataStore _store;

    public EstimateTools(DataStore store) => _store = store;

    /// <summary>
    /// Registers six tools whose handlers read arguments with the Opt/Req helpers below, so
    /// defaults such as depth 3 or limit 50 are applied here with ?? rather than taken from the
    /// schema.
    /// </summary>
    public void Register(ToolRegistry reg)
    {
        reg.Add(new ToolDef(
            "list_databases",
            "データベース一覧",
            "見積ヘルパーのデータフォルダにあるデータベース（.db ファイル）の一覧と、それぞれに含まれる見積の件数を返します。最初にこれを呼んで、どのデータベースがあるか確認してください。",
            Schema(),
            _ => ListDatabases()));

        reg.Add(new ToolDef(
            "list_estimates",
            "見積一覧",
            "見積（工事）の一覧を返します。見積ID・工事名・発行日・顧客・工事場所・見積金額（税抜）・実行金額・粗利を表示します。db を省略すると全データベースを対象にします。keyword で工事名・見積ID・顧客・場所を絞り込めます。",
            Schema(
                ("db", Str("データベース名（例: 2026年度）。省略時は全データベース"), false),
                ("keyword", Str("絞り込みキーワード（工事名・見積ID・顧客名・工事場所）。スペース区切りで AND 検索"), false)),
            a => ListEstimates(OptStr(a, "db"), OptStr(a, "keyword"))));

        // depth falls back to 3 here, and GetOutline clamps it to 1–6 itself, so an out-of-range
        // value from a caller still produces output.
        reg.Add(new ToolDef(
            "get_estimate_outline",
            "見積の内訳（階層）",
            "1 件の見積について、表紙情報（顧客・工事場所・日付・税率・見積条件）と、階層ごとの金額を木構造で返します。各行の先頭の [id] は get_items で明細を見るときに使います。",
            Schema(
                ("db", Str("データベース名"), false),
                ("estimate", Str("見積の指定。見積ID（例: C26-013）、行ID（数字）、または工事名の一部"), true),
                ("depth", Int("表示する階層の深さ（見積の直下を 1 とする）。既定 3", 1, 6), false),
                ("show_execution", Bool("実行金額と粗利も表示するか。既定 true"), false)),
            a => GetOutline(OptStr(a, "db"), ReqStr(a, "estimate"), OptInt(a, "depth") ?? 3, OptBool(a, "show_execution") ?? true)));

        reg.Add(new ToolDef(
            "get_items",
            "明細一覧",
            "指定した行（階層）の直下にある明細を、名称・摘要・数量・単位・見積単価・見積金額・実行単価・実行金額・備考の表で返します。node_id は get_estimate_outline や search_items で表示される [id] を使います。",
            Schema(
                ("db", Str("データベース名"), false),
                ("node_id", Int("階層行の ID", 1, null), true)),
            a => GetItems(OptStr(a, "db"), ReqInt(a, "node_id"))));

        reg.Add(new ToolDef(
            "search_items",
            "明細の検索",
            "明細の名称・摘要・備考をキーワードで横断検索し、どの見積のどこにあるか（パンくず）と数量・単価・金額を返します。過去の見積の単価実績を調べるのに使えます。全角/半角の違いは無視します。db を省略すると全データベースを検索します。",
            Schema(
                ("keyword", Str("検索キーワード（スペース区切りで AND）。例: シーリング 変成シリコン"), true),
                ("db", Str("データベース名。省略時は全データベース"), false),
                ("estimate", Str("見積を絞り込む場合の指定（見積ID・行ID・工事名の一部）"), false),
                ("include_groups", Bool("階層行（工種など）も検索対象にするか。既定 false"), false),
                ("limit", Int("最大件数。既定 50", 1, 500), false)),
            a => SearchItems(ReqStr(a, "keyword"), OptStr(a, "db"), OptStr(a, "estimate"), OptBool(a, "include_groups") ?? false, OptInt(a, "limit") ?? 50)));

        // keyword falls back to an empty string rather than null so that SearchMaterials can
        // always hand it to Text.Matcher.
        reg.Add(new ToolDef(
            "search_materials",
            "材料マスタの検索",
            "データベース内の材料マスタ（単価マスタ）をキーワードで検索します。工種・分類・名称・摘要・単位・単価・仕入先を返します。",
            Schema(
                ("keyword", Str("検索キーワード（スペース区切りで AND）。空なら全件"), false),
                ("db", Str("データベース名"), false),
                ("trade", Str("工種で絞り込み（例: 防水）"), false),
                ("limit", Int("最大件数。既定 100", 1, 1000), false)),
            a => SearchMaterials(OptStr(a, "keyword") ?? "", OptStr(a, "db"), OptStr(a, "trade"), OptInt(a, "limit") ?? 100)));
    }

    // ---------------------------------------------------------------
    // ツールの実装
    // ---------------------------------------------------------------

    private string ListDatabases()
    {
        // Each file is fully loaded just to count its roots; a load failure is written into the
        // count cell instead of aborting the whole listing.
        var files = _store.ListDbFiles();
        var sb = new StringBuilder();
        sb.AppendLine($"データフォルダ: {_store.DataDir}");
        if (files.Count == 0)
        {
            sb.AppendLine(".db ファイルはありません。");
            return sb.ToString();
        }
        sb.AppendLine("| データベース | 見積件数 | 更新日時 | サイズ |");
        sb.AppendLine("|---|---:|---|---:|");
        foreach (var f in files)
        {
            string count;
            try { count = _store.Load(f).Roots.Count.ToString(CultureInfo.InvariantCulture); }
            catch (Exception e) { count = "読込不可: " + e.Message; }
            var fi = new FileInfo(f);
            // Size is integer-divided by 1024, so a file under 1 KB shows 0 KB; the timestamp is
            // the local last-write time.
            sb.AppendLine($"| {Path.GetFileNameWithoutExtension(f)} | {count} | {fi.LastWriteTime:yyyy-MM-dd HH:mm} | {fi.Length / 1024:N0} KB |");
        }
        return sb.ToString();
    }

    private string ListEstimates(string? db, string? keyword)
    {
        // A null matcher means no filter, so an empty or whitespace keyword lists every root.
        var match = string.IsNullOrWhiteSpace(keyword) ? null : Text.Matcher(keyword);
        var sb = new StringBuilder();
        int total = 0;
        foreach (var book in Books(db))
        {
            // Name, estimate number, customer and location are joined into one string, so the
            // keyword is tested against all four fields at once.
            var rows = book.Roots.Where(r => match == null || match($"{r.Name} {r.EstimateNo} {r.CustomerName} {r.Location}")).ToList();
            // A book with no matching roots gets no heading at all.
            if (rows.Count == 0) continue;
            sb.AppendLine($"## {book.FileTitle}（{rows.Count} 件）");
            sb.AppendLine("| 行ID | 見積ID | 工事名 | 発行日 | 顧客 | 工事場所 | 見積金額(税抜) | 実行金額 | 粗利 | 粗利率 |");
            sb.AppendLine("|---:|---|---|---|---|---|---:|---:|---:|---:|");
            foreach (var r in rows)
                sb.AppendLine($"| {r.Id} | {r.EstimateNo} | {Cell(r.DisplayName)} | {r.IssueDate} | {Cell(r.CustomerName)} | {Cell(r.Location)} | {Yen(r.EstAmount)} | {Yen(r.ActAmount)} | {Yen(r.EstAmount - r.ActAmount)} | {Rate(r)} |");
            sb.AppendLine();
            total += rows.Count;
        }
        // total, not the builder's length, decides the empty message, since headings are only
        // written for books with hits.
        if (total == 0) return "該当する見積はありません。";
        return sb.ToString();
    }

    private string GetOutline(string? db, string estimate, int depth, bool showExec)
    {
        // Needs exactly one book; a null db is resolved by DataStore.ResolveDb.
        var book = Book(db);
        var root = FindEstimate(book, estimate);
        // For example, depth 9 becomes 6 and depth 0 becomes 1; level 1 is the estimate's direct
        // children.
        depth = Math.Clamp(depth, 1, 6);
        var sb = new StringBuilder();

        // Prints only groups, subtotals and expense rows, indented two spaces per level below 1,
        // and recurses into a group only while level < depth, so depth 1 prints just the direct
        // children.
        void Walk(EstimateNode n, int level)
        {
            foreach (var c in n.Children)
            {
                if (!c.IsGroup && !c.IsSubtotal && !c.IsExpenseRow) continue; // 明細は get_items で
                var indent = new string(' ', (level - 1) * 2);
                // Subtotal and expense labels take precedence over quantity × unit price; expense
                // rows show Qty as a percentage, e.g. Qty 5.5 prints （経費 5.5%）.
                string form = c.IsSubtotal ? "（小計）"
                    : c.IsExpenseRow ? $"（経費 {c.Qty:0.##}%）"
                    : c.ScalesEstimate ? $"（{Num(c.Qty)}{c.Unit} × 単価 {Yen(c.EstUnitAmount)}）" : "";
                string leaves = c.IsGroup ? $"　明細{CountLeaves(c)}行" : "";
                sb.Append($"{indent}- [{c.Id}] {c.DisplayName}{form}　{Yen(c.EstAmount)}");
                if (showExec) sb.Append($" ／ {Yen(c.ActAmount)}");
                sb.AppendLine(leaves);
                // Subtotals and expense rows are never descended into, even if they have children.
                if (c.IsGroup && level < depth) Walk(c, level + 1);
            }
        }

        sb.AppendLine($"# {root.DisplayName}");
        sb.AppendLine($"- データベース: {book.FileTitle}");
        sb.AppendLine($"- 行ID: {root.Id}　見積ID: {root.EstimateNo}");
        if (!string.IsNullOrWhiteSpace(root.CustomerName)) sb.AppendLine($"- 顧客: {root.CustomerName}");
        if (!string.IsNullOrWhiteSpace(root.Location)) sb.AppendLine($"- 工事場所: {root.Location}");
        if (root.IssueDate != null) sb.AppendLine($"- 発行日: {root.IssueDate}");
        if (root.SubmissionDate != null) sb.AppendLine($"- 提出日: {root.SubmissionDate}");
        if (root.DeliveryDate != null) sb.AppendLine($"- 納期: {root.DeliveryDate}");
        // Tax is rounded with the book's rounding mode, and the tax-inclusive figure is simply
        // EstAmount plus that rounded tax.
        var tax = AmountCalculator.Tax(root.EstAmount, root.TaxRate, book.AmountRoundMode);
        sb.AppendLine($"- 見積金額（税抜）: {Yen(root.EstAmount)} 円");
        sb.AppendLine($"- 消費税（{root.TaxRate:0.##}%）: {Yen(tax)} 円　税込: {Yen(root.EstAmount + tax)} 円");
        if (showExec) sb.AppendLine($"- 実行金額: {Yen(root.ActAmount)} 円　粗利: {Yen(root.EstAmount - root.ActAmount)} 円（{Rate(root)}）");
        // OneLine collapses multi-line text so each field stays a single list item.
        if (!string.IsNullOrWhiteSpace(root.Conditions)) sb.AppendLine($"- 見積条件: {EstimateNode.OneLine(root.Conditions)}");
        if (!string.IsNullOrWhiteSpace(root.CoverRemarks)) sb.AppendLine($"- 表紙備考: {EstimateNode.OneLine(root.CoverRemarks)}");
        sb.AppendLine();
        sb.AppendLine("## 内訳（[行ID] 名称　見積金額" + (showExec ? " ／ 実行金額" : "") + "）");
        Walk(root, 1);
        return sb.ToString();
    }

    private string GetItems(string? db, long nodeId)
    {
        var book = Book(db);
        // Only the chosen book is searched; an ID from another database raises ToolException.
        if (!book.Nodes.TryGetValue(nodeId, out var node))
            throw new ToolException($"行ID {nodeId} は {book.FileTitle} にありません。");

        var root = EstimateBook.RootOf(node);
        var sb = new StringBuilder();
        sb.AppendLine($"# {EstimateBook.Breadcrumb(node, true)}");
        sb.AppendLine($"データベース: {book.FileTitle}　見積ID: {root.EstimateNo}　合計: 見積 {Yen(node.EstAmount)} 円 ／ 実行 {Yen(node.ActAmount)} 円");
        sb.AppendLine();

        // A leaf ID still gets a table: the header followed by the node's own row.
        if (node.Children.Count == 0)
        {
            // 明細そのものが指定された場合
            sb.AppendLine("この行の下に明細はありません。");
            sb.AppendLine(ItemLine(node, true));
            sb.AppendLine(ItemLine(node, false));
            return sb.ToString();
        }

        // null is passed because ItemLine ignores the node when header is true.
        sb.AppendLine(ItemLine(null, true));
        // Every direct child is listed, including subtotals, groups and headings, each formatted
        // by its kind in ItemLine.
        foreach (var c in node.Children) sb.AppendLine(ItemLine(c, false));
        return sb.ToString();
    }

    private string SearchItems(string keyword, string? db, string? estimate, bool includeGroups, int limit)
    {
        var match = Text.Matcher(keyword);
        limit = Math.Clamp(limit, 1, 500);
        // total counts every match while hits keeps only the first limit, so the summary can
        // report the cut; e.g. 120 matches with limit 50 prints 120 件（先頭 50 件を表示）.
        var hits = new List<(EstimateBook Book, EstimateNode Node)>();
        int total = 0;

        foreach (var book in Books(db))
        {
            IEnumerable<EstimateNode> scope;
            if (!string.IsNullOrWhiteSpace(estimate))
            {
                EstimateNode root;
                try { root = FindEstimate(book, estimate); }
                catch (ToolException e) when (db == null && e.NotFound) { continue; } // 全 DB 検索時は該当しない DB を飛ばす（候補が複数なら知らせる）
                // Descendants excludes the root itself.
                scope = Descendants(root);
            }
            else
                scope = book.Nodes.Values;

            // Sorting by Id within each book fixes which hits survive the limit; books are visited
            // in the order Books yields them.
            foreach (var n in scope.OrderBy(n => n.Id))
            {
                // Roots, which have no parent, and subtotals are never hits, because the
                // whole-book scope includes roots.
                if (n.Parent == null || n.IsSubtotal) continue;
                if (n.IsGroup && !includeGroups) continue;
                // ExecRemarks is searched even though the result table does not show it.
                if (!match($"{n.Name} {n.Spec} {n.Remarks} {n.ExecRemarks}")) continue;
                total++;
                if (hits.Count < limit) hits.Add((book, n));
            }
        }

        if (total == 0) return "「" + keyword + "」に該当する明細はありません。";

        var sb = new StringBuilder();
        sb.AppendLine($"「{keyword}」の検索結果: {total} 件" + (total > hits.Count ? $"（先頭 {hits.Count} 件を表示）" : ""));
        sb.AppendLine("| DB | 見積ID | 場所（パンくず） | [行ID] 名称 | 摘要 | 数量 | 単位 | 見積単価 | 見積金額 | 実行単価 | 備考 |");
        sb.AppendLine("|---|---|---|---|---|---:|---|---:|---:|---:|---|");
        foreach (var (book, n) in hits)
        {
            var root = EstimateBook.RootOf(n);
            // The breadcrumb is built from the parent, so the location column shows where the item
            // sits rather than repeating the item.
            var path = n.Parent != null ? EstimateBook.Breadcrumb(n.Parent, true) : "";
            sb.AppendLine($"| {book.FileTitle} | {root.EstimateNo} | {Cell(path)} | [{n.Id}] {Cell(n.DisplayName)} | {Cell(n.Spec)} | {Num(n.Qty)} | {n.Unit} | {Yen(n.EstPrice)} | {Yen(n.EstAmount)} | {Yen(n.ActPrice)} | {Cell(n.Remarks)} |");
        }
        return sb.ToString();
    }

    private string SearchMaterials(string keyword, string? db, string? trade, int limit)
    {
        // Materials come from a single resolved database, unlike SearchItems, which can span every
        // book.
        var dbPath = _store.ResolveDb(db);
        var match = Text.Matcher(keyword);
        var tradeMatch = string.IsNullOrWhiteSpace(trade) ? null : Text.Matcher(trade);
        limit = Math.Clamp(limit, 1, 1000);

        // trade must match the Trade field on its own, while the keyword is tested against all
        // text columns including Code and Remarks.
        var rows = _store.LoadMaterials(dbPath)
            .Where(m => (tradeMatch == null || tradeMatch(m.Trade))
                        && match($"{m.Code} {m.Trade} {m.Category} {m.Name} {m.Spec} {m.Supplier} {m.Remarks}"))
            .ToList();
        if (rows.Count == 0) return "該当する材料はありません。";

        var sb = new StringBuilder();
        // The full match count is reported even when only the first limit rows are printed.
        sb.AppendLine($"材料マスタ（{Path.GetFileNameWithoutExtension(dbPath)}）: {rows.Count} 件" + (rows.Count > limit ? $"（先頭 {limit} 件を表示）" : ""));
        sb.AppendLine("| コード | 工種 | 分類 | 名称 | 摘要 | 単位 | 単価 | 仕入先 | 備考 |");
        sb.AppendLine("|---|---|---|---|---|---|---:|---|---|");
        foreach (var m in rows.Take(limit))
            sb.AppendLine($"| {m.Code} | {Cell(m.Trade)} | {Cell(m.Category)} | {Cell(m.Name)} | {Cell(m.Spec)} | {m.Unit} | {Yen(m.UnitPrice)} | {Cell(m.Supplier)} | {Cell(m.Remarks)} |");
        return sb.ToString();
    }

    // ---------------------------------------------------------------
    // 見積の特定
    // ---------------------------------------------------------------

    private EstimateBook Book(string? db) => _store.Load(_store.ResolveDb(db));

    /// <summary>
    /// With a db name, load errors from Book propagate; without one, every file from ListDbFiles is
    /// tried, and failures are logged and skipped. Being an iterator, it loads each book only as
    /// the caller enumerates.
    /// </summary>
    private IEnumerable<EstimateBook> Books(string? db)
    {
        if (!string.IsNullOrWhiteSpace(db))
        {
            yield return Book(db);
            yield break;
        }
        foreach (var f in _store.ListDbFiles())
        {
            EstimateBook? b = null;
            // Loading is separated from yield return because C# forbids yield return inside a try
            // block that has a catch clause.
            try { b = _store.Load(f); }
            catch (Exception e) { McpServer.Log(f + " を読めません: " + e.Message); }
            if (b != null) yield return b;
        }
    }

    /// <summary>見積ID（完全一致・大小無視）→ 行ID → 工事名の部分一致の順で見積を特定する。</summary>
    private static EstimateNode FindEstimate(EstimateBook book, string spec)
    {
        spec = spec.Trim();
        // A numeric spec matching any node ID, not only a root, resolves to that node's estimate;
        // a number that is not a node ID falls through to the text searches.
        if (long.TryParse(spec, out var id) && book.Nodes.TryGetValue(id, out var n))
            return EstimateBook.RootOf(n);

        var key = Text.Normalize(spec);
        // Both sides go through Text.Normalize; only a unique hit is accepted, and several equal
        // estimate numbers fall through to the name match.
        var byNo = book.Roots.Where(r => Text.Normalize(r.EstimateNo) == key).ToList();
        if (byNo.Count == 1) return byNo[0];

        var match = Text.Matcher(spec);
        // The estimate number is appended so the matcher can also hit it partially.
        var byName = book.Roots.Where(r => match(r.Name + " " + r.EstimateNo)).ToList();
        if (byName.Count == 1) return byName[0];
        // The candidate list gives row IDs so the caller can retry unambiguously.
        if (byName.Count > 1)
            throw new ToolException($"「{spec}」に該当する見積が {byName.Count} 件あります。見積ID か行IDで指定してください:\n"
                + string.Join("\n", byName.Select(r => $"- 行ID {r.Id}　見積ID {r.EstimateNo}　{r.DisplayName}（{r.IssueDate}）")));

        // notFound: true is what lets SearchItems skip this book during an all-database search.
        throw new ToolException($"{book.FileTitle} に「{spec}」の見積はありません。list_estimates で確認してください。", notFound: true);
    }

    /// <summary>
    /// Depth-first preorder over every node below n, excluding n itself.
    /// </summary>
    private static IEnumerable<EstimateNode> Descendants(EstimateNode n)
    {
        foreach (var c in n.Children)
        {
            yield return c;
            foreach (var d in Descendants(c)) yield return d;
        }
    }

    /// <summary>
    /// Counts non-group, non-subtotal nodes at any depth, so expense rows and headings count as
    /// items; a group with two items, a subtotal and a subgroup of three items gives 5.
    /// </summary>
    private static int CountLeaves(EstimateNode n)
        => n.Children.Sum(c => c.IsGroup ? CountLeaves(c) : (c.IsSubtotal ? 0 : 1));

    // ---------------------------------------------------------------
    // 表示整形
    // ---------------------------------------------------------------

    private static string ItemLine(EstimateNode? n, bool header)
    {
        if (header)
            return "| [行ID] 名称 | 種類 | 摘要 | 数量 | 単位 | 見積単価 | 見積金額 | 実行数量 | 実行単価 | 実行金額 | 備考 |\n"
                 + "|---|---|---|---:|---|---:|---:|---:|---:|---:|---|";

        // Non-header calls must pass a node.
        var c = n!;
        // Checks run in this order, so a row with a blank unit is shown as a heading even when it
        // is an expense row.
        if (c.IsSubtotal)
            return $"| [{c.Id}] {Cell(c.DisplayName)} | 小計 |  |  |  |  | {Yen(c.EstAmount)} |  |  | {Yen(c.ActAmount)} |  |";
        if (c.IsGroup)
        {
            // A group that does not scale shows quantity 1 with AmountCalculator.LumpSumUnit; the
            // actual side is decided separately through ScalesActual.
            string q = c.ScalesEstimate ? Num(c.Qty) : "1", u = c.ScalesEstimate ? c.Unit : AmountCalculator.LumpSumUnit;
            string aq = c.ScalesActual ? Num(c.ActQty) : "1";
            return $"| [{c.Id}] {Cell(c.DisplayName)} | 階層（明細{CountLeaves(c)}行） |  | {q} | {u} | {Yen(c.EstUnitAmount)} | {Yen(c.EstAmount)} | {aq} | {Yen(c.ActUnitAmount)} | {Yen(c.ActAmount)} | {Cell(c.Remarks)} |";
        }
        if (string.IsNullOrWhiteSpace(c.Unit))
            return $"| [{c.Id}] {Cell(c.DisplayName)} | 見出し | {Cell(c.Spec)} |  |  |  |  |  |  |  | {Cell(c.Remarks)} |";
        if (c.IsExpenseRow)
            return $"| [{c.Id}] {Cell(c.DisplayName)} | 経費（基準額×率） | {Cell(c.Spec)} | {Num(c.Qty)} | {c.Unit} | {Yen(c.ExpenseBaseEst)} | {Yen(c.EstAmount)} | {Num(c.ActQty)} | {Yen(c.ExpenseBaseAct)} | {Yen(c.ActAmount)} | {Cell(c.Remarks)} |";
        return $"| [{c.Id}] {Cell(c.DisplayName)} |  | {Cell(c.Spec)} | {Num(c.Qty)} | {c.Unit} | {Yen(c.EstPrice)} | {Yen(c.EstAmount)} | {Num(c.ActQty)} | {Yen(c.ActPrice)} | {Yen(c.ActAmount)} | {Cell(c.Remarks)} |";
    }

    /// <summary>
    /// Amounts print without decimals and with thousands separators under the invariant culture,
    /// e.g. 1234567 becomes 1,234,567.
    /// </summary>
    private static string Yen(decimal v) => v.ToString("#,0", CultureInfo.InvariantCulture);
    private static string Yen(double v) => v.ToString("#,0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Keeps up to three decimals, so 2.5 prints 2.5 and 3 prints 3.
    /// </summary>
    private static string Num(decimal v) => v.ToString("#,0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Estimate 1,000,000 and actual 820,000 gives 18.00%; a zero estimate prints - instead of
    /// dividing by zero.
    /// </summary>
    private static string Rate(EstimateNode r)
        => r.EstAmount == 0 ? "-" : Math.Round((r.EstAmount - r.ActAmount) / r.EstAmount * 100, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture) + "%";

    /// <summary>表セル用に 1 行化し、表の区切り文字をエスケープする。</summary>
    private static string Cell(string? s) => EstimateNode.OneLine(s ?? "").Replace("|", "｜");

    // ---------------------------------------------------------------
    // JSON Schema と引数取得
    // ---------------------------------------------------------------

    private static JsonObject Str(string desc) => new() { ["type"] = "string", ["description"] = desc };
    private static JsonObject Bool(string desc) => new() { ["type"] = "boolean", ["description"] = desc };

    /// <summary>
    /// A null bound leaves that keyword out of the schema.
    /// </summary>
    private static JsonObject Int(string desc, int? min, int? max)
    {
        var o = new JsonObject { ["type"] = "integer", ["description"] = desc };
        if (min != null) o["minimum"] = min.Value;
        if (max != null) o["maximum"] = max.Value;
        return o;
    }

    /// <summary>
    /// required is left out when no property is required, as with list_databases, which calls
    /// Schema() with no arguments.
    /// </summary>
    private static JsonObject Schema(params (string Name, JsonObject Schema, bool Required)[] props)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var (name, schema, req) in props)
        {
            properties[name] = schema;
            if (req) required.Add(name);
        }
        var o = new JsonObject { ["type"] = "object", ["properties"] = properties };
        if (required.Count > 0) o["required"] = required;
        return o;
    }

    /// <summary>
    /// Non-string JSON values such as numbers or booleans become their JSON text, and
    /// whitespace-only strings count as absent, so the other getters can all start from a string.
    /// </summary>
    private static string? OptStr(JsonObject a, string key)
    {
        var v = a[key];
        if (v == null) return null;
        var s = v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    private static string ReqStr(JsonObject a, string key) => OptStr(a, key) ?? throw new ToolException("引数 " + key + " を指定してください。");

    private static int? OptInt(JsonObject a, string key)
    {
        var s = OptStr(a, key); if (s == null) return null;
        // Parsing as double and casting truncates, so 2.9 becomes 2; Trim('"') accepts a number
        // sent with literal quotes inside a string.
        if (!double.TryParse(s.Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) throw new ToolException("引数 " + key + " は数値で指定してください。");
        return (int)d;
    }

    /// <summary>
    /// Required integers are widened to long for node IDs.
    /// </summary>
    private static long ReqInt(JsonObject a, string key) => OptInt(a, key) ?? throw new ToolException("引数 " + key + " を指定してください。");

    /// <summary>
    /// An absent value gives null so callers apply their own default.
    /// </summary>
    private static bool? OptBool(JsonObject a, string key)
    {
        var s = OptStr(a, key); if (s == null) return null;
        var t = s.Trim('"').ToLowerInvariant();
        // Only true, 1 or yes (case-insensitive) give true; any other text, such as no or off,
        // gives false.
        return t is "true" or "1" or "yes";
    }
}
