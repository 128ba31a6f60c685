namespace MitsumoriHelper.Mcp;

/// <summary>利用者向けのエラー。メッセージはツールの結果テキストとしてクライアントへ返す。</summary>
/// <remarks>NotFound marks a lookup that found nothing, so a search over every database can skip it.</remarks>
public sealed class ToolException(string message, bool notFound = false) : Exception(message)
{
    public bool NotFound => notFound;
}
