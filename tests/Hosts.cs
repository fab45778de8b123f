using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;

namespace IxvoZo.Tests;

/// Publishes the program once, starts the stand-ins in stubs/ and points everything at a scratch folder.
public static class Hosts
{
    /// <summary>
    /// Four levels above the test binaries' folder.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Root = Directory.CreateTempSubdirectory("ixvozo-").FullName;
    static readonly List<Process> Started = [];
    public static readonly string Registry = Path.Combine(Root, "registry"), Scratch = Path.Combine(Root, "scratch");
    public static readonly string Program = Path.Combine(Root, "out", "BraraNo");
    public static readonly string Site, Sql, EmptySql;

    static Hosts()
    {
        Environment.SetEnvironmentVariable("IXVOZO_DIR", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("IXVOZO_REGISTRY", Registry);
        // Joined with ':' as on Unix, so executables in stubs/ are found before any of the same
        // name elsewhere.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Directory.CreateDirectory(Scratch);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            Started.ForEach(p => p.Kill());
            Directory.Delete(Root, true);
        };
        if (Run("dotnet", "publish", Path.Combine(Repo, "src"), "--ucr", "-o", Path.Combine(Root, "out")) != 0)
            throw new Exception("publish failed");
        Site = $"http://127.0.0.1:{Start("site.py", ["PORT", "Acme", .. Enumerable.Range(1, 9).Select(i => $"CODE0{i}")])}/";
        Sql = $"127.0.0.1,{Start("sqlserver.py", Path.Combine(Root, "sql"), "PORT")}";
        EmptySql = $"127.0.0.1,{Start("sqlserver.py", Path.Combine(Root, "sql-empty"), "PORT")}";
        // An accounting database with three vouchers, and one that is not the accounting software's.
        Tsql("master", "CREATE DATABASE Acc1", "CREATE DATABASE Plain");
        Tsql("Acc1", "CREATE SCHEMA FMK", "CREATE SCHEMA ACC",
            "CREATE TABLE FMK.Version (Version int); INSERT INTO FMK.Version VALUES (1500), (1720)",
            "CREATE TABLE ACC.Voucher (VoucherId bigint); INSERT INTO ACC.Voucher VALUES (1), (2), (3)");
        Tsql("Plain", "CREATE SCHEMA ACC", "CREATE TABLE ACC.Voucher (VoucherId int)");
    }

    /// Starts a stand-in on a free port, which takes the place of PORT in its arguments.
    static int Start(string stub, params string[] args)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Started.Add(Process.Start("python3", [Path.Combine(Repo, "stubs", stub), .. args.Select(a => a == "PORT" ? $"{port}" : a)]));
        for (var i = 0; i < 100; i++, Thread.Sleep(100))
            try { new TcpClient("127.0.0.1", port).Dispose(); return port; } catch (SocketException) { }
        throw new TimeoutException(stub);
    }

    static void Tsql(string db, params string[] batches)
    {
        using var c = new SqlConnection($"Server={Sql};Initial Catalog={db};User ID=sa;Password=x;Encrypt=false");
        c.Open();
        foreach (var b in batches) new SqlCommand(b, c).ExecuteNonQuery();
    }

    public static int Run(string exe, params string[] args)
    {
        // Output is read to the end before waiting, so a full pipe cannot stall the child.
        using var p = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Scratch, RedirectStandardOutput = true })!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    /// Runs the published program as its user would and reads the result it leaves.
    public static (int Code, JsonObject Result) Agent(params string[] args) =>
        (Run(Program, args), JsonNode.Parse(File.ReadAllText(Path.Combine(AgentConfig.Dir, "last-action.json")))!.AsObject());

    public static (int Code, JsonObject Result) Setup(string code, string? sql = null) =>
        Agent("--setup", code, "--site", Site, "--sql", sql ?? Sql);

    /// A machine with no pairing and no service; the SQL login is in the config, as README says.
    public static void Reset()
    {
        foreach (var d in new[] { AgentConfig.Dir, Registry, Scratch })
            if (Directory.Exists(d)) Directory.Delete(d, true);
        Directory.CreateDirectory(Scratch);
        // Written after AgentConfig.Dir is deleted, so the new config holds only the SQL login.
        new AgentConfig { SqlUser = "sa", SqlPassword = "x" }.Save();
    }
}
