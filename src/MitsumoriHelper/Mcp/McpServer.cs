/*
 * Runs an MCP server over stdio: RunAsync reads standard input one line at a time. Handle parses
 * each line as a JSON-RPC 2.0 message and dispatches on its method, and any reply object is
 * written back as a single line on standard output. Tool requests go through the ToolRegistry
 * passed in: tools/list describes every registered tool, and tools/call finds one by name and runs
 * it through CallTool. CallTool turns tool failures into an isError result rather than a protocol
 * error. Result and Error build the two reply shapes, both echoing the request id.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MitsumoriHelper.Mcp;

/// <summary>
/// MCP の stdio トランスポート。標準入力の 1 行が JSON-RPC 2.0 のメッセージ 1 件で、応答も 1 行ずつ標準出力に書く。
/// </summary>
public sealed class McpServer
{
    // 日本語はエスケープせずそのまま書く
    private static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The source of the tools that tools/list reports and tools/call runs. It is read on every
    /// request and never changed here.
    /// </summary>
    private readonly ToolRegistry _registry;
    private readonly string _name;
    private readonly string _version;
    /// <summary>
    /// Sent unchanged as the instructions field of the initialize reply.
    /// </summary>
    private readonly string _instructions;

    public McpServer(ToolRegistry registry, string name, string version, string instructions)
    {
        _registry = registry;
        _name = name;
        _version = version;
        _instructions = instructions;
    }

    /// <summary>stdout はプロトコル専用なので、ログは stderr に書く。</summary>
    public static void Log(string message) => Console.Error.WriteLine(message);

    /// <summary>stdin が終わるまで応答する。token の取り消しは行の待ち受け中でも効く。</summary>
    public async Task RunAsync(CancellationToken token)
    {
        // Console.InputEncoding decodes the input. Disposing the reader when the loop returns also
        // closes the standard input stream.
        using var stdin = new StreamReader(Console.OpenStandardInput(), Console.InputEncoding);
        while (true)
        {
            // The console read itself can't be cancelled, so WaitAsync lets the token end the wait.
            var line = await stdin.ReadLineAsync(token).AsTask().WaitAsync(token);
            // ReadLineAsync returns null only when stdin is closed, which is the normal way the
            // server stops.
            if (line == null) return;
            // Blank lines, such as an extra trailing newline, are skipped instead of being
            // answered with a parse error.
            if (string.IsNullOrWhiteSpace(line)) continue;
            var reply = Handle(line);
            // ToJsonString without indentation writes no newlines, so each reply is exactly one
            // line. A null reply, for a notification, writes nothing.
            if (reply != null) Console.Out.WriteLine(reply.ToJsonString(JsonOut));
        }
    }

    private JsonObject? Handle(string line)
    {
        JsonObject msg;
        // Valid JSON that is not an object, such as an array or a number, is also treated as a
        // parse error (-32700). It is answered with a null id because no id could be read.
        try { msg = JsonNode.Parse(line) as JsonObject ?? throw new JsonException("not an object"); }
        catch (JsonException e) { return Error(null, -32700, "Parse error: " + e.Message); }

        // A message without an id is a notification (or a reply from the client) and gets no answer.
        if (!msg.ContainsKey("id")) return null;
        // The id is cloned because a JsonNode can have only one parent and it is attached to the
        // reply object. An id sent as JSON null stays null.
        var id = msg["id"]?.DeepClone();
        try
        {
            var p = msg["params"] as JsonObject;
            switch ((string?)msg["method"])
            {
                case "initialize":
                    // The client's requested protocol version is echoed back, and the fixed string
                    // is used only when the client sends none. The empty tools object tells the
                    // client that tools are supported.
                    return Result(id, new JsonObject
                    {
                        ["protocolVersion"] = p?["protocolVersion"]?.DeepClone() ?? "2025-06-18",
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                        ["serverInfo"] = new JsonObject { ["name"] = _name, ["version"] = _version },
                        ["instructions"] = _instructions,
                    });
                case "ping":
                    return Result(id, new JsonObject());
                case "tools/list":
                    var tools = new JsonArray();
                    // Tools are listed in registration order. Each input schema is deep-cloned
                    // because the registered node cannot also be attached to this reply.
                    foreach (var t in _registry.Tools)
                        tools.Add(new JsonObject
                        {
                            ["name"] = t.Name,
                            ["title"] = t.Title,
                            ["description"] = t.Description,
                            ["inputSchema"] = t.InputSchema.DeepClone(),
                        });
                    return Result(id, new JsonObject { ["tools"] = tools });
                case "tools/call":
                    // A missing params or name becomes an empty string and is looked up like any
                    // other name. An unknown name gets -32602 (invalid params), a protocol error
                    // rather than a tool result.
                    var tool = _registry.Find((string?)p?["name"] ?? "");
                    if (tool == null) return Error(id, -32602, "Unknown tool: " + p?["name"]);
                    // Missing or non-object arguments become an empty object, so handlers always
                    // receive a JsonObject.
                    return Result(id, CallTool(tool, p!["arguments"] as JsonObject ?? new JsonObject()));
                default:
                    // Any other method, such as resources/list, gets -32601 (method not found).
                    return Error(id, -32601, "Method not found: " + msg["method"]);
            }
        }
        catch (Exception e)
        {
            Log("要求を処理できません: " + e);
            // Failures during dispatch become -32603 (internal error) carrying the exception
            // message. Failures inside a tool handler are caught in CallTool and never reach here.
            return Error(id, -32603, e.Message);
        }
    }

    /// <summary>ツールを実行する。ツールのエラーは isError: true の結果として返す。</summary>
    private static JsonObject CallTool(ToolDef tool, JsonObject arguments)
    {
        string text;
        bool isError = false;
        // A ToolException carries a message meant for the user and is returned without logging.
        // Any other exception is also logged to stderr with its stack trace.
        try { text = tool.Handler(arguments); }
        catch (ToolException e) { text = e.Message; isError = true; }
        catch (Exception e)
        {
            Log($"{tool.Name} でエラー: {e}");
            text = e.Message;
            isError = true;
        }
        // Success and failure share one shape, a single text content item plus the isError flag,
        // so a failing tool still yields a normal result.
        return new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = isError,
        };
    }

    /// <summary>
    /// A null id is stored as JSON null, so every reply carries an id property.
    /// </summary>
    private static JsonObject Result(JsonNode? id, JsonNode result)
        => new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

    private static JsonObject Error(JsonNode? id, int code, string message)
        => new() { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
}
