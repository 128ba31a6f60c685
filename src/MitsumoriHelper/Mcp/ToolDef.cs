using System.Text.Json.Nodes;

namespace MitsumoriHelper.Mcp;

/// <summary>MCP のツール 1 件。handler は arguments を受け取り、結果のテキストを返す。</summary>
public sealed record ToolDef(
    string Name, string Title, string Description,
    JsonObject InputSchema, Func<JsonObject, string> Handler);
