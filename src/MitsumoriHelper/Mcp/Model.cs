/*
 * Holds the in-memory form of an estimate file. Each row is an EstimateNode whose parent and child
 * links and computed amounts are filled in after loading, and EstimateBook keeps every node by id
 * plus the sorted roots. The derived properties sort a row into leaf, group, subtotal or expense
 * and decide whether its total is multiplied by its quantity.
 */
namespace MitsumoriHelper.Mcp;

/// <summary>見積ファイル内の1行（階層1..6・集計行・経費行のいずれか）。</summary>
public sealed class EstimateNode
{
    public long Id;
    public long? ParentId;
    public int Level;
    public int SortOrder;
    public string Name = "";
    public string Spec = "";
    public decimal Qty;
    public string Unit = "";
    public decimal EstPrice;
    public decimal ActQty;
    public string ActUnit = "";
    public decimal ActPrice;
    public string Remarks = "";
    public string ExecRemarks = "";
    public string Memo = "";
    public bool IsHierarchy;
    public bool IsSubtotal;
    public bool IsExpense;
    public bool ScaleByQty;
    public string? EstimateNo;
    public string? IssueDate;
    public string? SubmissionDate;
    public string? DeliveryDate;
    public decimal TaxRate;
    public string Location = "";
    public string? CustomerName;
    public string? Conditions;
    public string CoverRemarks = "";

    public EstimateNode? Parent;
    /// <summary>
    /// Filled by the loader and kept in sort_order, then id, order; calculation relies on that
    /// order.
    /// </summary>
    public readonly List<EstimateNode> Children = new();

    public bool HasChildren => Children.Count > 0;
    /// <summary>複数の子を持てない行（細目＝階層6、および仕様を持たない葉行）。常に明細として入力できる。</summary>
    public bool IsLeaf => Level == 6 || (!HasChildren && !IsHierarchy);
    public bool IsGroup => !IsSubtotal && !IsLeaf;
    /// <summary>
    /// A childless, non-hierarchy row with the expense flag; its amount is a percentage of the
    /// direct costs of the siblings before it.
    /// </summary>
    public bool IsExpenseRow => IsExpense && !IsSubtotal && !HasChildren && !IsHierarchy;
    public bool ScalesEstimate => !IsLeaf && !IsSubtotal && ScaleByQty && AmountCalculator.IsScalingUnit(Unit);
    public bool ScalesActual => !IsLeaf && !IsSubtotal && ScaleByQty && AmountCalculator.IsScalingUnit(ActUnit);

    /// <summary>
    /// Written by AmountCalculator and zero until it runs; the unit amounts hold the figure before
    /// scaling by quantity.
    /// </summary>
    public decimal EstAmount;
    public decimal ActAmount;
    public decimal EstUnitAmount;
    public decimal ActUnitAmount;

    /// <summary>
    /// The direct-cost base an expense row's percentage was applied to.
    /// </summary>
    public decimal ExpenseBaseEst;
    public decimal ExpenseBaseAct;

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "（名称なし）" : OneLine(Name);
    public static string OneLine(string s) => s.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
}

public sealed class EstimateBook
{
    public required string FilePath;
    public required Dictionary<long, EstimateNode> Nodes;
    public required List<EstimateNode> Roots;
    public int AmountRoundMode;

    public string FileTitle => Path.GetFileNameWithoutExtension(FilePath);

    /// <summary>パンくずリスト。「見積 > 工事区分 > ...」と読む。</summary>
    public static string Breadcrumb(EstimateNode node, bool includeRoot = true)
    {
        var parts = new List<string>();
        EstimateNode? n = node;
        while (n != null)
        {
            // With includeRoot false the walk stops before the top node, so 見積 > 工事区分 > 工種 becomes
            // 工事区分 > 工種.
            if (!includeRoot && n.Parent == null) break;
            parts.Add(n.DisplayName);
            n = n.Parent;
        }
        parts.Reverse();
        return string.Join(" > ", parts);
    }

    public static EstimateNode RootOf(EstimateNode node)
    {
        EstimateNode n = node;
        while (n.Parent != null) n = n.Parent;
        return n;
    }
}
