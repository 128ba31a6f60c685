#!/usr/bin/env python3
"""Stand-in for the MCP client (such as Claude Desktop), which can't be had here.

It starts the server on a data folder as a client does, sends initialize, notifications/initialized
and one tools/call, and prints the tool's text.

  python3 stubs/mcp_client.py DATA_DIR TOOL ['{"json": "arguments"}']
"""
import json
import os
import subprocess
import sys

if len(sys.argv) < 3:
    sys.exit(__doc__)
data_dir, tool = sys.argv[1], sys.argv[2]
arguments = json.loads(sys.argv[3]) if len(sys.argv) > 3 else {}

messages = [
    {"jsonrpc": "2.0", "id": 1, "method": "initialize",
     "params": {"protocolVersion": "2025-06-18", "capabilities": {},
                "clientInfo": {"name": "mcp_client.py", "version": "1.0"}}},
    {"jsonrpc": "2.0", "method": "notifications/initialized"},
    {"jsonrpc": "2.0", "id": 2, "method": "tools/call", "params": {"name": tool, "arguments": arguments}},
]
src = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src")
run = subprocess.run(["dotnet", "run", "--project", src, "--", "--data-dir", data_dir],
                     input="".join(json.dumps(m, ensure_ascii=False) + "\n" for m in messages),
                     capture_output=True, text=True, encoding="utf-8", check=True)

for line in run.stdout.splitlines():
    reply = json.loads(line)
    if reply.get("id") != 2:
        continue
    if "error" in reply:
        print("JSON-RPC error:", reply["error"]["code"], reply["error"]["message"])
    else:
        result = reply["result"]
        print("isError:", result["isError"])
        for part in result["content"]:
            print(part["text"])
