/*
 * Drives the published program's admin actions and the worker end to end against the registry,
 * service control and SQL servers that Hosts prepares and resets before each test. The tests run
 * one at a time because they share the config folder, the registry folder and one service, which
 * Dispose stops after each test. Outcomes are checked through the exit codes, the JSON results and
 * the files the program leaves behind.
 */
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxvoZo.Tests;

/// The admin actions through the published program, and the worker, on the stand-ins in stubs/.
public class AgentTests : IDisposable
{
    /// <summary>
    /// The service's registry key is a folder here, and each value is a file inside it, so
    /// ImagePath and Start are read as files.
    /// </summary>
    static readonly string Service = Path.Combine(Hosts.Registry, "HKLM/SYSTEM/CurrentControlSet/Services/IxvoZo");
    /// <summary>
    /// The logon Run value that starts the tray indicator.
    /// </summary>
    static readonly string Logon = Path.Combine(Hosts.Registry, "HKLM/SOFTWARE/Microsoft/Windows/CurrentVersion/Run/BraraNo");
    static readonly string Installed = Path.Combine(Hosts.Scratch, "BraraNo");

    public AgentTests() => Hosts.Reset();

    public void Dispose() => Hosts.Run("sc.exe", "stop", "IxvoZo");

    static JsonObject Status() => JsonNode.Parse(File.ReadAllText(Path.Combine(AgentConfig.Dir, "status.json")))!.AsObject();

    [Fact]
    public void SetupPairsAndStartsTheServiceThenSelfTestPasses()
    {
        var (code, result) = Hosts.Setup("code-01");
        Assert.Equal(0, code);
        // The success message ends with the accounting database found on Hosts.Sql.
        Assert.EndsWith("نرم‌افزار حسابداری: Acc1", (string)result["message"]!);
        var cfg = AgentConfig.Load();
        Assert.Equal((Hosts.Sql, "Acme"), (cfg.SqlServer, cfg.AccountName));
        Assert.NotNull(cfg.Token);
        Assert.Equal(cfg.AgentId, (string?)result["agentId"]);
        Assert.Equal("\"BraraNo/BraraNo.exe\" --service", File.ReadAllText(Path.Combine(Service, "ImagePath")));
        // A Start value of 2 means the service starts automatically.
        Assert.Equal("2", File.ReadAllText(Path.Combine(Service, "Start")));
        Assert.Equal("\"BraraNo/BraraNo.exe\" --tray", File.ReadAllText(Logon));
        Assert.True(Installer.ServiceRunning());

        (code, result) = Hosts.Agent("--selftest");
        Assert.Equal(0, code);
        // Every self-test step must pass, and a failing step's detail becomes the assertion
        // message.
        Assert.All(result["steps"]!.AsArray(), s => Assert.True((bool)s!["ok"]!, (string?)s["detail"]));

        // Setup again while another copy of the installed program runs, as the logon indicator does.
        var other = System.Diagnostics.Process.Start(Path.Combine(Installed, "BraraNo.exe"), "--service");
        // Setup must still succeed while the installed exe is running, and the other process is
        // killed even if the assertion fails.
        try { Assert.Equal(0, Hosts.Setup("code-06").Code); }
        finally { other.Kill(); }

        // A code that has paired once is refused by the site, and its message is shown.
        (code, result) = Hosts.Setup("CODE01");
        // Exit code 1 marks a refused action, and the site's message is passed through unchanged.
        Assert.Equal(1, code);
        Assert.Equal("کد اتصال نامعتبر است یا قبلاً به کار رفته است", (string)result["message"]!);
    }

    [Fact]
    public void SetupRefusesShortCodesAndServersWithoutTheAccountingDatabase()
    {
        var (code, result) = Hosts.Setup("ab-12");
        Assert.Equal(1, code);
        Assert.Equal("کد اتصال کامل نیست", (string)result["message"]!);

        (code, result) = Hosts.Setup("code-02", Hosts.EmptySql);
        Assert.Equal(1, code);
        Assert.StartsWith("دیتابیس نرم‌افزار حسابداری روی این سیستم پیدا نشد", (string)result["message"]!);
        // The message ends with the checked server and the reason it was skipped.
        Assert.EndsWith(Hosts.EmptySql + ": دیتابیس نرم‌افزار حسابداری ندارد", (string)result["message"]!);
        Assert.Null(AgentConfig.Load().Token);
        Assert.False(Directory.Exists(Service));
    }

    [Fact]
    public void SelfTestCountsOnlyAccountingDatabases()
    {
        // Only Acc1 on Hosts.Sql passes Info's version and voucher query, so the first step
        // reports it alone, with its version and voucher count.
        new AgentConfig { SqlServer = Hosts.Sql, SqlUser = "sa", SqlPassword = "x" }.Save();
        var step = Installer.SelfTest()["steps"]![0]!;
        Assert.Equal((true, "Acc1 (نسخهٔ 1720، 3 سند)"), ((bool)step["ok"]!, (string)step["detail"]!));

        new AgentConfig { SqlServer = Hosts.EmptySql, SqlUser = "sa", SqlPassword = "x" }.Save();
        step = Installer.SelfTest()["steps"]![0]!;
        Assert.Equal((false, "دیتابیس حسابداری پیدا نشد"), ((bool)step["ok"]!, (string)step["detail"]!));
    }

    [Fact]
    public void UnpairRemovesTheServiceTheLogonEntryAndThePairing()
    {
        Hosts.Setup("code-03");
        Assert.Equal(0, Hosts.Agent("--unpair").Code);
        Assert.False(Directory.Exists(Service));
        Assert.False(File.Exists(Logon));
        var cfg = AgentConfig.Load();
        // Unpairing clears the pairing fields and resets the status to disconnected, with no time.
        Assert.Equal((null, null, null), (cfg.Token, cfg.AgentId, cfg.AccountName));
        Assert.Equal((null, false), ((DateTime?)Status()["When"], (bool)Status()["Connected"]!));
    }

    [Fact]
    public void InstallUpdateMovesTheOldCopyAsideAndRestartsTheService()
    {
        Hosts.Setup("code-04");
        // Keeps the service's process id from before the update, to show later that it restarted.
        var before = File.ReadAllText(Path.Combine(Service, "ProcessId"));
        Assert.Equal(0, Hosts.Agent("--install-update").Code);
        // Exactly one renamed old copy stays beside the new one.
        Assert.Single(Directory.GetFiles(Installed, "BraraNo.old*.exe"));
        // The installed exe now matches the published build byte for byte.
        Assert.Equal(File.ReadAllBytes(Hosts.Program), File.ReadAllBytes(Path.Combine(Installed, "BraraNo.exe")));
        Assert.Equal("\"BraraNo/BraraNo.exe\" --service", File.ReadAllText(Path.Combine(Service, "ImagePath")));
        Assert.NotEqual(before, File.ReadAllText(Path.Combine(Service, "ProcessId")));
        Assert.True(Installer.ServiceRunning());

        // The installed copy itself has nothing newer to install.
        Assert.Equal(1, Hosts.Run(Path.Combine(Installed, "BraraNo.exe"), "--install-update"));
    }

    [Fact]
    public async Task WorkerSavesWhetherTheSiteTakesTheToken()
    {
        Hosts.Setup("code-05");
        Hosts.Run("sc.exe", "stop", "IxvoZo"); // the test runs the worker's loop itself
        await Worker.Ping();
        Assert.Equal((true, "Acme"), ((bool)Status()["Connected"]!, (string?)Status()["AccountName"]));

        var cfg = AgentConfig.Load();
        // A token the site does not know must leave Connected false.
        cfg.Token = "unknown";
        cfg.Save();
        await Worker.Ping();
        Assert.False((bool)Status()["Connected"]!);
    }
}
