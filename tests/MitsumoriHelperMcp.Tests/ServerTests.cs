/*
 * End-to-end tests that start the built program with dotnet as a separate process. Each test
 * writes a whole stdin script, closes stdin and collects everything the program printed. The tests
 * check the exit code, the JSON-RPC replies on stdout and the messages on stderr. Together they
 * cover argument parsing, choosing the data folder and the protocol.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace MitsumoriHelperMcp.Tests;

/// <summary>The built program, started as an MCP client starts it.</summary>
public class ServerTests
{
    /// <summary>
    /// stderr is drained asynchronously while stdout is read to the end. Reading both synchronously
    /// one after the other could deadlock if the child filled the stderr pipe while the test waited
    /// on stdout.
    /// </summary>
    private static (int Exit, string Out, string Err) Run(string[] args, string input, string? envDataDir = null)
    {
        // The input is written as UTF-8 without a byte order mark, so the first line starts
        // directly with the JSON.
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MitsumoriHelperMcp.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The variable is assigned on every run, so each test decides its value for the child.
        psi.Environment["MITSUMORI_DATA_DIR"] = envDataDir;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(input);
        // Closing stdin is what ends the server's read loop; without it ReadToEnd would never
        // return.
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        // A server that does not exit within 30 seconds fails the test instead of hanging it.
        Assert.True(p.WaitForExit(30_000));
        return (p.ExitCode, output, err.Result);
    }

    [Fact]
    public void Start_ServesUntilStdinEnds_AndTalksMcp()
    {
        var dir = Sample.DataFolder();
        // Six lines are sent: five requests with ids and one notification without an id, each
        // ending in a newline.
        var input = string.Join("\n",
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26","capabilities":{}}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"get_items","arguments":{}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"no_such_tool"}}""",
            """{"jsonrpc":"2.0","id":5,"method":"resources/list"}""") + "\n";

        var (exit, output, err) = Run(["--data-dir", dir], input);

        Assert.Equal(0, exit);
        Assert.Contains("データフォルダ: " + dir, err);
        // the notification gets no reply, so the five requests get five lines
        var replies = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToArray();
        // Replies come in request order because each line is answered before the next one is read.
        Assert.Equal([1, 2, 3, 4, 5], replies.Select(r => (int)r["id"]!));

        var init = replies[0]["result"]!;
        // The protocol version the client asked for is echoed back, not the server's fallback.
        Assert.Equal("2025-03-26", (string?)init["protocolVersion"]);
        Assert.Equal("mitsumori-helper", (string?)init["serverInfo"]!["name"]);
        Assert.Equal("1.0.2", (string?)init["serverInfo"]!["version"]);
        Assert.NotNull(init["capabilities"]!["tools"]);
        Assert.Contains("読み取り専用", (string?)init["instructions"]);

        var tools = replies[1]["result"]!["tools"]!.AsArray();
        // All six tools are listed, in registration order.
        Assert.Equal(["list_databases", "list_estimates", "get_estimate_outline", "get_items", "search_items", "search_materials"],
            tools.Select(t => (string)t!["name"]!));
        Assert.Equal("明細一覧", (string?)tools[3]!["title"]);
        Assert.Equal("node_id", (string?)tools[3]!["inputSchema"]!["required"]![0]);

        // a ToolException comes back as the tool's text, flagged as an error
        var call = replies[2]["result"]!;
        Assert.True((bool)call["isError"]!);
        // get_items called with no arguments fails on the missing node_id inside the tool, so the
        // failure arrives as a result rather than an error reply.
        Assert.Equal("引数 node_id を指定してください。", (string?)call["content"]![0]!["text"]);

        // An unknown tool name is a protocol error (-32602), unlike a failing tool. An unsupported
        // method gives -32601.
        Assert.Equal(-32602, (int)replies[3]["error"]!["code"]!);
        Assert.Equal(-32601, (int)replies[4]["error"]!["code"]!);
    }

    [Fact]
    public void Start_UnfilledPlaceholderFallsBackToEnvironment()
    {
        var dir = Sample.NewFolder();
        // The unfilled placeholder passed with -d is not used as a path, so the folder comes from
        // MITSUMORI_DATA_DIR. The empty input lets the server exit at once.
        var (exit, _, err) = Run(["-d", "${user_config.data_dir}"], "", envDataDir: dir);
        Assert.Equal(0, exit);
        Assert.Contains("データフォルダ: " + dir, err);
    }

    [Fact]
    public void Version_PrintsNameAndVersion()
    {
        var (exit, output, err) = Run(["-v"], "");
        Assert.Equal(0, exit);
        // The version goes to stderr and stdout stays empty, keeping stdout for protocol messages
        // only.
        Assert.Equal("MitsumoriHelperMcp 1.0.2", err.Trim());
        Assert.Equal("", output);
    }
}
