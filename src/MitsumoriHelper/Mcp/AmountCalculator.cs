/*
 * Computes estimate and actual amounts for a tree of rows. It recurses from a node down to its
 * leaves, where quantity times unit price is rounded, and then sums the results upward. Children
 * are handled in list order, so the caller must sort them first: a subtotal row takes the running
 * total since the previous subtotal, and an expense row takes a percentage of the direct costs
 * gathered since then. Results are written back into the nodes' amount fields.
 */
namespace MitsumoriHelper.Mcp;

public static class AmountCalculator
{
    public const string LumpSumUnit = "式";

    public static bool IsScalingUnit(string unit)
        => !string.IsNullOrWhiteSpace(unit) && !string.Equals(unit.Trim(), LumpSumUnit, StringComparison.Ordinal);

    public static void Calculate(EstimateNode node, int roundMode)
    {
        if (!node.HasChildren)
        {
            // Childless subtotal and expense rows are left untouched here; only the parent's loop
            // sets their amounts.
            if (node.IsSubtotal || node.IsExpenseRow) return;
            node.EstAmount = Round(node.Qty * node.EstPrice, roundMode);
            node.ActAmount = Round(node.ActQty * node.ActPrice, roundMode);
            node.EstUnitAmount = node.EstPrice;
            node.ActUnitAmount = node.ActPrice;
            return;
        }

        decimal sumEst = 0, sumAct = 0;
        decimal workEst = 0, workAct = 0;
        decimal directEst = 0, directAct = 0;

        foreach (var child in node.Children)
        {
            if (child.IsSubtotal)
            {
                child.EstAmount = workEst;
                child.ActAmount = workAct;
                workEst = 0; workAct = 0;
                directEst = 0; directAct = 0;
                continue;
            }
            if (child.IsExpenseRow)
            {
                child.ExpenseBaseEst = directEst;
                child.ExpenseBaseAct = directAct;
                // Qty is a percentage of the direct base, e.g. base 200000 with Qty 5 gives 10000.
                child.EstAmount = Round(directEst * child.Qty / 100m, roundMode);
                child.ActAmount = Round(directAct * child.ActQty / 100m, roundMode);
                child.EstUnitAmount = directEst;
                child.ActUnitAmount = directAct;
            }
            else
            {
                Calculate(child, roundMode);
                directEst += child.EstAmount;
                directAct += child.ActAmount;
            }
            sumEst += child.EstAmount;
            sumAct += child.ActAmount;
            // Leaf rows without a unit count toward the total but not toward the next subtotal.
            if (!child.IsLeaf || !string.IsNullOrWhiteSpace(child.Unit))
            {
                workEst += child.EstAmount;
                workAct += child.ActAmount;
            }
        }

        node.EstUnitAmount = sumEst;
        node.ActUnitAmount = sumAct;
        bool scaleEst = !node.IsSubtotal && node.ScaleByQty && IsScalingUnit(node.Unit);
        bool scaleAct = !node.IsSubtotal && node.ScaleByQty && IsScalingUnit(node.ActUnit);
        // With ScaleByQty and a unit other than blank or 式, sum 50000 with Qty 3 gives 150000;
        // otherwise the amount is the sum itself.
        node.EstAmount = scaleEst ? Round(node.Qty * sumEst, roundMode) : sumEst;
        node.ActAmount = scaleAct ? Round(node.ActQty * sumAct, roundMode) : sumAct;
    }

    /// <summary>
    /// Mode 0 rounds half away from zero (12.5→13), 1 truncates (12.9→12), 2 rounds away from zero
    /// (12.1→13, -12.1→-13), and any other value leaves v unchanged.
    /// </summary>
    public static decimal Round(decimal v, int mode) => mode switch
    {
        0 => decimal.Round(v, 0, MidpointRounding.AwayFromZero),
        1 => Math.Truncate(v),
        2 => Math.Truncate(v) == v ? v : Math.Truncate(v) + (v >= 0 ? 1 : -1),
        _ => v,
    };

    public static decimal Tax(decimal amount, decimal rate, int mode) => Round(amount * rate / 100m, mode);
}
