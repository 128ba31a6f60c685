/*
 * Starts the read-only estimate server. It takes the data folder from the command line, an
 * environment variable or the Documents folder, registers the estimate tools for that folder and
 * runs until cancelled.
 */
using MitsumoriHelper.Mcp;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Windows 環境でもログを含め日本語を正しく扱う
        Console.InputEncoding = new System.Text.UTF8Encoding(false);
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);

        string? dataDir = null;

        for (int i = 0; i < args.Length; i++)
        {
            // The flag takes the next argument as its value; a trailing flag without a value is
            // ignored.
            if ((args[i] == "--data-dir" || args[i] == "-d") && i + 1 < args.Length) { dataDir = args[++i]; continue; }
            // The version goes to standard error, and the process exits before any server starts.
            if (args[i] is "--version" or "-v") { Console.Error.WriteLine("MitsumoriHelperMcp 1.0.2"); return 0; }
        }

        // 拡張機能のインストール設定で未入力の場合、Claude Desktop は引数のプレースホルダーを
        // 解決できず "${user_config.data_dir}" のような文字列のまま渡してくる。
        // これはファイルパスとして解釈できないため、未指定扱いにして自動検出へ回す。
        if (string.IsNullOrWhiteSpace(dataDir) || dataDir.Contains("${", StringComparison.Ordinal))
            dataDir = Environment.GetEnvironmentVariable("MITSUMORI_DATA_DIR");
        // The last fallback is a fixed folder under Documents; it isn't checked here, so a missing
        // folder is only reported when a tool lists files.
        if (string.IsNullOrWhiteSpace(dataDir))
            dataDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "建築見積ヘルパー");

        var store = new DataStore(dataDir);
        McpServer.Log($"データフォルダ: {store.DataDir}");

        var registry = new ToolRegistry();
        new EstimateTools(store).Register(registry);

        var server = new McpServer(registry,
            name: "mitsumori-helper",
            version: "1.0.2",
            instructions:
                "建築見積ヘルパー（MiveTo）の見積データを読み取り専用で参照するサーバーです。" +
                "金額は税抜・円。階層は 見積 > 工事区分 > 工種 > 細目 > 明細 のような木構造です。" +
                "まず list_databases → list_estimates で対象を確認し、get_estimate_outline で内訳、get_items で明細を見てください。" +
                "過去の単価を調べるときは search_items を使います。データの書き換えはできません。");

        using var cts = new CancellationTokenSource();
        // Cancelling the event keeps the process alive, so Ctrl+C ends RunAsync through the token
        // and Main returns 0.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        try { await server.RunAsync(cts.Token); }
        catch (OperationCanceledException) { }
        return 0;
    }
}
