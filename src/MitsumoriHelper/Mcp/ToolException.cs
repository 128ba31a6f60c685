namespace MitsumoriHelper.Mcp;

/// <summary>利用者向けのエラー。メッセージはツールの結果テキストとしてクライアントへ返す。</summary>
public sealed class ToolException(string message) : Exception(message);
