/*
 * Holds tools in the order they were added; Find returns the first tool whose name is exactly
 * equal, or null.
 */
namespace MitsumoriHelper.Mcp;

/// <summary>登録順を保ったツールの一覧。</summary>
public sealed class ToolRegistry
{
    private readonly List<ToolDef> _tools = new();

    public IReadOnlyList<ToolDef> Tools => _tools;

    public void Add(ToolDef tool) => _tools.Add(tool);

    public ToolDef? Find(string name) => _tools.FirstOrDefault(t => t.Name == name);
}
