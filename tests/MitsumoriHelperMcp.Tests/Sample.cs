using Microsoft.Data.Sqlite;
using System.Text.Json.Nodes;
using MitsumoriHelper.Mcp;

namespace MitsumoriHelperMcp.Tests;

/// <summary>Temporary data folders, built from stubs/sample.sql as the README builds one.</summary>
internal static class Sample
{
    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "mitsumori-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void CreateDb(string path, string sql)
    {
        using var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>A data folder holding 2026年度.db made from the sample script.</summary>
    public static string DataFolder()
    {
        var dir = NewFolder();
        CreateDb(Path.Combine(dir, "2026年度.db"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.sql")));
        return dir;
    }

    /// <summary>The tools as Program registers them, called by name with JSON arguments.</summary>
    public static Func<string, string, string> Tools(string dir)
    {
        var registry = new ToolRegistry();
        new EstimateTools(new DataStore(dir)).Register(registry);
        return (name, json) => registry.Find(name)!.Handler(JsonNode.Parse(json)!.AsObject());
    }
}
