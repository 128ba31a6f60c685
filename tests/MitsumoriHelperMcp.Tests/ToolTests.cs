/*
 * Tests that run each of the six tools by name with a JSON argument string against the sample data
 * folder and check the Markdown-style text they return. Call comes from Sample.Tools and takes a
 * tool name and its arguments. Tool errors surface as a ToolException thrown from Call. The
 * expected numbers follow the hand calculation in the class summary.
 */
using MitsumoriHelper.Mcp;

namespace MitsumoriHelperMcp.Tests;

/// <summary>
/// The six tools on the sample file (round mode 1: truncate). Amounts worked out by hand from stubs/sample.sql:
/// 仮設 300×1,200 + 300×150 = 405,000 (actual 336,000); 防水 40.5×855 = 34,627.5 → 34,627 and
/// (1.5×1,333 → 1,999 + 2,000) × 12 m2 = 47,988, together 82,615 (actual 28,350 + 36,000 = 64,350);
/// 現場管理費 5% of 82,615 → 4,130 (actual 4% of 64,350 = 2,574); 運搬費 10,000 with a blank unit.
/// 青山ビル: 405,000 + 10,000 + 82,615 + 4,130 = 501,745, actual 412,924. 佐藤邸: 85×2,400 + 85×300 = 229,500.
/// </summary>
public class ToolTests
{
    /// <summary>
    /// Initialized per instance, and xUnit creates one instance per test, so Sample.DataFolder runs
    /// once for each test.
    /// </summary>
    private readonly string _dir = Sample.DataFolder();
    private readonly Func<string, string, string> Call;

    /// <summary>
    /// Call is bound to this test's folder.
    /// </summary>
    public ToolTests() => Call = Sample.Tools(_dir);

    [Fact]
    public void ListDatabases_CountsEstimates_AndMarksUnreadableFiles()
    {
        // A file that is not a valid database still appears in the list, marked as unreadable,
        // instead of failing the whole tool.
        File.WriteAllText(Path.Combine(_dir, "壊れた.db"), "not a database");
        var text = Call("list_databases", "{}");
        Assert.Contains("| 2026年度 | 2 |", text);
        Assert.Contains("| 壊れた | 読込不可: ", text);
    }

    [Fact]
    public void ListEstimates_FiltersByAllWords_WithAmountsAndMargin()
    {
        // The keyword holds an ideographic space, and both words must match. The margin is 501,745
        // − 412,924 = 88,821, and 88,821 ÷ 501,745 ≈ 17.70%.
        var text = Call("list_estimates", """{"keyword":"山田　港区"}""");
        Assert.Contains("| 1 | C26-013 | 青山ビル 外壁改修工事 | 2026-04-10 | 株式会社山田建設 | 東京都港区 | 501,745 | 412,924 | 88,821 | 17.70% |", text);
        Assert.DoesNotContain("C26-020", text);

        // Full-width letters, digits and dash in the keyword still match the code C26-020.
        Assert.Contains("| 2 | C26-020 |", Call("list_estimates", """{"db":"2026年度","keyword":"ｃ２６－０２０"}"""));
        // No estimate contains both words, so the tool returns a plain message instead of an empty
        // table.
        Assert.Equal("該当する見積はありません。", Call("list_estimates", """{"keyword":"山田 横浜"}"""));
    }

    [Fact]
    public void GetOutline_ShowsCoverTaxAndTreeToDepth()
    {
        var text = Call("get_estimate_outline", """{"estimate":"青山","depth":2}""");
        Assert.Contains("- 顧客: 株式会社山田建設", text);
        Assert.Contains("- 納期: 2026-06-30", text);
        // 10% of 501,745 = 50,174.5, truncated by the file's round mode
        Assert.Contains("- 消費税（10%）: 50,174 円　税込: 551,919 円", text);
        Assert.Contains("- 見積条件: 有効期限 30日 足場は別途協議", text);
        // Each line shows the estimate amount ／ actual amount and then the number of detail rows.
        Assert.Contains("- [10] 仮設工事　405,000 ／ 336,000　明細2行", text);
        Assert.Contains("- [30] 小計（小計）　405,000 ／ 336,000", text);
        // The unit price 3,999 is 1,999 + 2,000 per m2, and 3,999 × 12 = 47,988. Row 202 sits at
        // depth 2, so it is indented.
        Assert.Contains("  - [202] ウレタン塗膜防水（12m2 × 単価 3,999）　47,988 ／ 36,000　明細2行", text);
        // 5% of 82,615 is 4,130.75, truncated to 4,130. The actual side is 4% of 64,350 = 2,574.
        Assert.Contains("- [40] 現場管理費（経費 5%）　4,130 ／ 2,574", text);

        // The estimate can be named by its code. Depth 1 hides row 202, and show_execution false
        // drops the actual amounts.
        var shallow = Call("get_estimate_outline", """{"estimate":"C26-013","depth":1,"show_execution":false}""");
        Assert.Contains("- [20] 防水工事　82,615　明細3行", shallow);
        Assert.DoesNotContain("[202]", shallow);
        Assert.DoesNotContain("実行金額", shallow);
    }

    [Fact]
    public void GetItems_ListsChildren_ShowsALeafItself_AndRejectsUnknownIds()
    {
        var text = Call("get_items", """{"node_id":20}""");
        Assert.Contains("合計: 見積 82,615 円 ／ 実行 64,350 円", text);
        // 40.5 × 855 = 34,627.5 is truncated to 34,627. The actual side is 40.5 × 700 = 28,350.
        Assert.Contains("| [201] シーリング 変成シリコン |  | 10×10 | 40.5 | m | 855 | 34,627 | 40.5 | 700 | 28,350 | 既存撤去含む |", text);
        Assert.Contains("| [202] ウレタン塗膜防水 | 階層（明細2行） |  | 12 | m2 | 3,999 | 47,988 | 12 | 3,000 | 36,000 |  |", text);

        // A node_id given as a string is also accepted. A leaf row has no children, so the row
        // itself is shown.
        var leaf = Call("get_items", """{"node_id":"2021"}""");
        Assert.Contains("この行の下に明細はありません。", leaf);
        // 1.5 × 1,333 = 1,999.5 is truncated to 1,999.
        Assert.Contains("| [2021] ウレタン防水材 |  |  | 1.5 | kg | 1,333 | 1,999 |", leaf);

        // For an expense row the price columns hold the base amounts, 82,615 and 64,350.
        Assert.Contains("| [40] 現場管理費 | 経費（基準額×率） |  | 5 | % | 82,615 | 4,130 | 4 | 64,350 | 2,574 |", Call("get_items", """{"node_id":1}"""));

        var e = Assert.Throws<ToolException>(() => Call("get_items", """{"node_id":999}"""));
        // The message names the database that was searched.
        Assert.Equal("行ID 999 は 2026年度 にありません。", e.Message);
    }

    [Fact]
    public void SearchItems_MatchesAcrossEstimates_WithBreadcrumbScopeAndLimit()
    {
        // The half-width katakana ｼﾘｺﾝ matches シリコン in both estimates.
        var text = Call("search_items", """{"keyword":"ｼﾘｺﾝ"}""");
        Assert.Contains("検索結果: 2 件", text);
        // The breadcrumb joins the estimate title and the parent row with " > ".
        Assert.Contains("| 2026年度 | C26-013 | 青山ビル 外壁改修工事 > 防水工事 | [201] シーリング 変成シリコン | 10×10 | 40.5 | m | 855 | 34,627 | 700 | 既存撤去含む |", text);
        Assert.Contains("| 2026年度 | C26-020 | 佐藤邸 屋根塗装工事 > 塗装工事 | [601] 屋根塗装 シリコン |", text);

        Assert.Contains("検索結果: 1 件", Call("search_items", """{"keyword":"シリコン","estimate":"C26-020"}"""));
        // an estimate filter that fits several estimates reports them, even over every database
        Assert.Contains("「C26」に該当する見積が 2 件あります。", Assert.Throws<ToolException>(() => Call("search_items", """{"keyword":"シリコン","estimate":"C26"}""")).Message);

        // groups are left out unless asked for
        Assert.Contains("検索結果: 1 件", Call("search_items", """{"keyword":"防水"}"""));
        // With groups included, 防水 matches three rows: groups 20 and 202 and leaf 2021. Limit 2
        // shows only the first two, so row 2021 is cut off.
        var groups = Call("search_items", """{"keyword":"防水","include_groups":true,"limit":2}""");
        Assert.Contains("検索結果: 3 件（先頭 2 件を表示）", groups);
        Assert.Contains("[20] 防水工事", groups);
        Assert.DoesNotContain("[2021]", groups);
    }

    [Fact]
    public void SearchMaterials_FiltersByKeywordAndTrade_WithLimit()
    {
        // Filtering by trade alone, with no keyword, finds the two 防水 materials and leaves out
        // M-101.
        var text = Call("search_materials", """{"trade":"防水"}""");
        Assert.Contains("材料マスタ（2026年度）: 2 件", text);
        Assert.Contains("| M-001 | 防水 | シーリング材 | 変成シリコン | 333ml | 本 | 980 | 東邦資材 |  |", text);
        Assert.DoesNotContain("M-101", text);

        // Two materials match シリコン, but limit 1 shows only the first, and M-101 is not that one.
        var limited = Call("search_materials", """{"keyword":"シリコン","limit":1}""");
        Assert.Contains("2 件（先頭 1 件を表示）", limited);
        Assert.DoesNotContain("M-101", limited);
    }
}
