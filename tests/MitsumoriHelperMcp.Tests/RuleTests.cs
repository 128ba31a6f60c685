/*
 * Unit tests that call the rules directly rather than through the server. They cover
 * AmountCalculator.Round and Calculate on hand-built trees, DataStore.ResolveDb and Load on files
 * written into folders from Sample, and Text.Matcher. Each test builds its own input, so every
 * expected number can be traced by hand.
 */
using MitsumoriHelper.Mcp;

namespace MitsumoriHelperMcp.Tests;

/// <summary>The rules the tools rest on: amounts, choosing a database, older files, matching.</summary>
public class RuleTests
{
    /// <summary>
    /// Mode 0 rounds halves away from zero (2.5 to 3, -2.5 to -3). Mode 1 truncates toward zero
    /// (2.9 to 2, -2.9 to -2). Mode 2 rounds any fraction away from zero (2.1 to 3, -2.1 to -3) and
    /// leaves whole numbers such as 2.0 unchanged.
    /// </summary>
    [Theory]
    [InlineData(2.5, 0, 3)]
    [InlineData(-2.5, 0, -3)]
    [InlineData(2.4, 0, 2)]
    [InlineData(2.9, 1, 2)]
    [InlineData(-2.9, 1, -2)]
    [InlineData(2.1, 2, 3)]
    [InlineData(-2.1, 2, -3)]
    [InlineData(2.0, 2, 2)]
    public void Round_FollowsTheMode(double value, int mode, double expected)
        => Assert.Equal((decimal)expected, AmountCalculator.Round((decimal)value, mode));

    /// <summary>
    /// Builds a row whose estimate and actual values are equal and points each child's Parent back
    /// at it. The row is marked as a hierarchy only when it has children.
    /// </summary>
    private static EstimateNode Node(long id, string unit, decimal qty, decimal price, params EstimateNode[] children)
    {
        var n = new EstimateNode { Id = id, Unit = unit, ActUnit = unit, Qty = qty, ActQty = qty, EstPrice = price, ActPrice = price, IsHierarchy = children.Length > 0 };
        foreach (var c in children) { c.Parent = n; n.Children.Add(c); }
        return n;
    }

    [Fact]
    public void Calculate_SubtotalsExpensesScaledGroupsAndBlankUnits()
    {
        var a = Node(2, "m", 2.5m, 101);                       // 252.5 → 253 in mode 0
        var blank = Node(3, "", 1, 1000);                      // in the total, not the subtotal
        var subtotal = new EstimateNode { Id = 4, IsSubtotal = true };
        var scaled = Node(5, "m2", 3, 0, Node(6, "m2", 1, 100), Node(7, "m2", 1, 50));
        scaled.ScaleByQty = true;                             // 150 per m2 × 3
        // The only child is 1 × 200 = 200, and the expected group amount stays 200 even though the
        // quantity is 3.
        var lump = Node(8, "式", 3, 0, Node(9, "m", 1, 200));
        lump.ScaleByQty = true;                               // 式 is never multiplied
        // An expense row has no price. Its amount is Qty percent of a base that Calculate fills
        // into ExpenseBaseEst.
        var expense = new EstimateNode { Id = 10, Unit = "%", ActUnit = "%", Qty = 10, ActQty = 10, IsExpense = true };
        var root = Node(1, "", 0, 0, a, blank, subtotal, scaled, lump, expense);

        AmountCalculator.Calculate(root, 0);

        Assert.Equal(253m, a.EstAmount);
        Assert.Equal(253m, subtotal.EstAmount);
        Assert.Equal(150m, scaled.EstUnitAmount);
        Assert.Equal(450m, scaled.EstAmount);
        Assert.Equal(200m, lump.EstAmount);
        // only rows after the subtotal: 10% of (450 + 200)
        Assert.Equal(650m, expense.ExpenseBaseEst);
        Assert.Equal(65m, expense.EstAmount);
        // The root adds every row, including the blank-unit row and the expense, but leaves out
        // the subtotal row, which would otherwise count 253 twice.
        Assert.Equal(253m + 1000 + 450 + 200 + 65, root.EstAmount);
    }

    [Fact]
    public void ResolveDb_ExactThenSinglePartialName()
    {
        var dir = Sample.NewFolder();
        // Zero-byte files are enough for these name lookups.
        foreach (var f in new[] { "2025年度", "2025年度_旧", "2026年度" }) File.WriteAllText(Path.Combine(dir, f + ".db"), "");
        var store = new DataStore(dir);

        Assert.Equal("2025年度.db", Path.GetFileName(store.ResolveDb("2025年度")));
        // 旧 is part of only one file name, so it resolves. The query ２０２６ in full-width digits
        // still finds 2026年度.
        Assert.Equal("2025年度_旧.db", Path.GetFileName(store.ResolveDb("旧")));
        Assert.Equal("2026年度.db", Path.GetFileName(store.ResolveDb("２０２６")));
        // 年度 is part of several names, so the lookup fails and the message lists the candidates.
        var several = Assert.Throws<ToolException>(() => store.ResolveDb("年度")).Message;
        Assert.StartsWith("データベース「年度」が見つかりません。候補: ", several);
        Assert.Contains("2025年度_旧", several);
        // A blank name is refused when several files exist, while null with a single file picks
        // that file.
        Assert.StartsWith("データベース（db）を指定してください。", Assert.Throws<ToolException>(() => store.ResolveDb(" ")).Message);

        var single = Sample.NewFolder();
        File.WriteAllText(Path.Combine(single, "only.db"), "");
        Assert.Equal("only.db", Path.GetFileName(new DataStore(single).ResolveDb(null)));

        // A missing data folder gets its own message before any name matching.
        var missing = new DataStore(Path.Combine(dir, "none"));
        Assert.StartsWith("データフォルダが見つかりません: ", Assert.Throws<ToolException>(() => missing.ResolveDb("x")).Message);
    }

    [Fact]
    public void Load_ReadsAnOlderFileWithoutOptionalColumns()
    {
        var path = Path.Combine(Sample.NewFolder(), "old.db");
        // The table lacks the optional columns and the file has no app_settings table, so Load has
        // to fall back to defaults.
        Sample.CreateDb(path, """
            CREATE TABLE estimate_nodes (id INTEGER PRIMARY KEY, parent_id INTEGER, level INTEGER, sort_order INTEGER, name TEXT,
                quantity REAL, unit TEXT, estimate_unit_price REAL);
            INSERT INTO estimate_nodes VALUES (1, NULL, 1, 1, '旧見積', NULL, NULL, NULL), (2, 1, 2, 1, '材料', 2.5, 'm', 101);
            """);

        var book = new DataStore(Path.GetDirectoryName(path)!).Load(path);

        var root = Assert.Single(book.Roots);
        Assert.Equal(253m, root.EstAmount);   // no app_settings: mode 0
        // The tax rate is 10 when the file does not provide one.
        Assert.Equal(10m, root.TaxRate);
        Assert.Null(root.CustomerName);
    }

    [Fact]
    public void Matcher_IgnoresWidthAndCase_AndNeedsEveryWord()
    {
        // The query mixes full-width letters, an ideographic space and half-width katakana, and it
        // still matches ASCII and full-width text. Every word must appear in the text, and a blank
        // query matches anything.
        var match = Text.Matcher("ＳＵＳ　ﾎﾞﾙﾄ");
        Assert.True(match("sus製 ボルト M12"));
        Assert.False(match("sus製 ナット"));
        Assert.True(Text.Matcher(" ")("anything"));
    }
}
