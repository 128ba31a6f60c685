namespace MitsumoriHelper.Mcp;

/// <summary>材料単価マスタの1行（過去の見積から拾った材料単価の記録）。</summary>
public sealed record MaterialRow(
    string Code, string Trade, string Category, string Name, string Spec,
    string Unit, double UnitPrice, string Supplier, string Remarks);
