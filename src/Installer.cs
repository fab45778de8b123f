/*
 * Installs, updates, removes and checks a Windows service that links the local accounting database
 * to a remote site. A non-elevated caller uses RunElevated to relaunch this same executable with
 * admin arguments. In that elevated process, RunAction dispatches to Setup, Unpair, SelfTest or
 * InstallUpdate and writes the resulting JsonObject to a result file, which RunElevated then reads
 * back. Setup pairs with the site using a code, saves the returned token, copies the executable
 * into Program Files, registers the service through sc.exe and adds a Run entry that starts the
 * tray indicator at each logon.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace IxvoZo;

public static class Installer
{
    /// <summary>
    /// Used in every sc.exe command and in the registry lookup under the Services key.
    /// </summary>
    public const string ServiceName = "IxvoZo";

    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BraraNo");
    public static string InstalledExe => Path.Combine(InstallDir, "BraraNo.exe");
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "BraraNo";

    public static bool IsAdmin() => new System.Security.Principal.WindowsPrincipal(
        System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(
        System.Security.Principal.WindowsBuiltInRole.Administrator);

    public static bool ServiceInstalled()
    {
        // The service counts as installed if its key exists under HKLM Services; any registry
        // error counts as not installed.
        try { using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName); return k != null; }
        catch { return false; }
    }

    /// <summary>
    /// RunAction writes this file in the elevated process and RunElevated reads it in the caller.
    /// </summary>
    private static string ResultFile => Path.Combine(AgentConfig.Dir, "last-action.json");

    /// Runs an admin task elevated (a single UAC prompt) and then reads its result.
    public static JsonObject RunElevated(params string[] args)
    {
        // The old file is deleted first so a result left by an earlier run is not read as this
        // run's outcome.
        try { if (File.Exists(ResultFile)) File.Delete(ResultFile); } catch { }
        // Shell execute with the runas verb is what raises the UAC prompt; each argument goes
        // through Quote so values containing spaces stay single arguments.
        var psi = new ProcessStartInfo(Environment.ProcessPath!,
            string.Join(" ", args.Select(Quote)))
        { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        // Declining the prompt surfaces as Win32Exception. The exit code is not read; only the
        // result file carries the outcome, and a missing or unparsable file becomes a failure.
        try { using var p = Process.Start(psi)!; p.WaitForExit(); }
        catch (System.ComponentModel.Win32Exception) { return Fail("اجازهٔ مدیر سیستم داده نشد"); }
        try { return JsonNode.Parse(File.ReadAllText(ResultFile))!.AsObject(); }
        catch { return Fail("نتیجه‌ای برنگشت"); }
    }

    /// Admin actions: --setup | --unpair | --selftest | --install-update.
    public static int RunAction(string[] a)
    {
        JsonObject result;
        try
        {
            // If --setup has no following code, a[1] throws; the catch below turns that exception,
            // like any other, into a failure result.
            result = a[0] switch
            {
                "--setup" => Setup(a[1], Opt(a, "--site"), Opt(a, "--sql")),
                "--selftest" => SelfTest(),
                "--unpair" => Unpair(),
                "--install-update" => InstallUpdate(),
                _ => Fail("دستور ناشناخته")
            };
        }
        catch (Exception e) { result = Fail(e.Message); }
        // The result is written even for failures and unknown commands, so RunElevated always has
        // a file to read; the exit code is 0 only when "ok" is true.
        Directory.CreateDirectory(AgentConfig.Dir);
        File.WriteAllText(ResultFile, result.ToJsonString());
        return result["ok"]?.GetValue<bool>() == true ? 0 : 1;
    }

    public static JsonObject Setup(string code, string? site, string? sql)
    {
        if (!IsAdmin()) return Fail("برای نصب باید با دسترسی مدیر اجرا شود");
        // Keeps only letters and digits, then upper-cases them, so "ab-12 cd" becomes "AB12CD",
        // which has 6 characters and passes the length check.
        code = new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (code.Length < 6) return Fail("کد اتصال کامل نیست");

        var cfg = AgentConfig.Load();
        if (site is not null) cfg.SiteUrl = site;

        // اول بررسی محلی: فقط یک دیتابیس که نرم‌افزار حسابداری باشد قبول است.
        var instances = sql is null ? SepidarDb.LocalInstances() : new List<string> { sql };
        if (instances.Count == 0) instances.Add(@".\SEPIDAR");
        JsonObject? info = null;
        var tried = new List<string>();
        // The first server whose Info lists at least one database is stored in cfg.SqlServer. Each
        // rejected server and its reason goes into tried, which is appended to the failure
        // message.
        foreach (var srv in instances)
        {
            try
            {
                var i = new SepidarDb(srv, cfg.SqlUser, cfg.SqlPassword).Info();
                if (i["databases"] is JsonArray found && found.Count > 0)
                {
                    cfg.SqlServer = srv;
                    info = i;
                    break;
                }
                tried.Add($"{srv}: دیتابیس نرم‌افزار حسابداری ندارد");
            }
            catch (Exception e) { tried.Add($"{srv}: {e.Message}"); }
        }
        if (info is null)
            return Fail("دیتابیس نرم‌افزار حسابداری روی این سیستم پیدا نشد. این برنامه باید روی همان سیستمی نصب شود که دیتابیس نرم‌افزار حسابداری (SQL Server) رویش است.\n" + string.Join("\n", tried));
        info["agentVersion"] = Worker.Version;
        info["machine"] = Environment.MachineName;

        // The client gets a fresh config that carries only the site URL, so nothing else from cfg
        // reaches Worker.Http during pairing.
        using (var http = Worker.Http(new AgentConfig { SiteUrl = cfg.SiteUrl }))
        {
            HttpResponseMessage res;
            try
            {
                // .Result blocks synchronously and wraps network errors, which is why the inner
                // exception's message is preferred below.
                res = http.PostAsJsonAsync("api/tool/v1/sepidar/agent/pair", new JsonObject
                {
                    ["code"] = code,
                    ["info"] = info
                }).Result;
            }
            catch (Exception e)
            {
                return Fail("به سایت syronor وصل نشد: " + (e.InnerException?.Message ?? e.Message));
            }
            JsonObject? body = null;
            // Parse errors are swallowed so a non-JSON error response still produces a message
            // based on the status code.
            try { body = res.Content.ReadFromJsonAsync<JsonObject>().Result; } catch { }
            if (!res.IsSuccessStatusCode || body?["token"] == null)
                return Fail(body?["error"]?.ToString() ?? $"کد اتصال پذیرفته نشد ({(int)res.StatusCode})");

            cfg.Token = body["token"]!.ToString();
            cfg.AgentId = body["agentId"]?.ToString();
            cfg.AccountName = body["accountName"]?.ToString();
        }
        // The config is saved before the service steps, so a later sc.exe failure still leaves the
        // new token stored.
        cfg.Save();

        // نصب سرویس و برنامهٔ سیستمی
        var self = Environment.ProcessPath!;
        // The stop is allowed to fail, for example when the service does not exist yet. Waiting
        // afterwards keeps the installed executable from being in use when it is replaced.
        Sc($"stop {ServiceName}", true);
        WaitStopped();
        // The copy happens only when this process runs from somewhere other than the installed
        // path.
        if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(InstallDir);
            // A copy still running (the logon indicator) can be moved aside, not overwritten.
            if (File.Exists(InstalledExe)) File.Move(InstalledExe, Path.Combine(InstallDir, $"BraraNo.old{DateTime.Now.Ticks}.exe"));
            File.Copy(self, InstalledExe, true);
        }
        // Unlike the other sc calls, config and create are not ignored, so a failure throws
        // AgentError, which RunAction turns into a failure result.
        if (ServiceInstalled())
            Sc($@"config {ServiceName} binPath= ""\""{InstalledExe}\"" --service"" start= auto DisplayName= ""Velveren Connector""");
        else
            Sc($@"create {ServiceName} binPath= ""\""{InstalledExe}\"" --service"" start= auto DisplayName= ""Velveren Connector""");
        Sc($@"description {ServiceName} ""Velveren - accounting software connector""", true);
        // After a failure the service restarts after 5 s, then 5 s, then 60 s; the failure count
        // resets after 86400 s.
        Sc($@"failure {ServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/60000", true);
        Sc($"start {ServiceName}");

        // اجرای خودکار نشانگر در هر بار ورود به ویندوز
        using (var run = Registry.LocalMachine.CreateSubKey(RunKey)!)
            run.SetValue(RunName, $"\"{InstalledExe}\" --tray");

        // The names of the detected databases are listed in the success message.
        var dbs = ((JsonArray)info["databases"]!).Select(d => d!["name"]!.ToString());
        return new JsonObject
        {
            ["ok"] = true,
            ["message"] = "با syronor جفت شد و سرویس اجرا شد.\nنرم‌افزار حسابداری: " + string.Join("، ", dbs),
            ["agentId"] = cfg.AgentId
        };
    }

    /// <summary>
    /// Replaces the installed executable with the running one and restarts the service. It refuses
    /// when run from the installed path, and every sc.exe step here ignores errors.
    /// </summary>
    public static JsonObject InstallUpdate()
    {
        if (!IsAdmin()) return Fail("دسترسی مدیر لازم است");
        var self = Environment.ProcessPath!;
        // Copying a file onto itself is pointless, so running the installed copy is reported as
        // already installed.
        if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
            return Fail("همین نسخه نصب است");
        Sc($"stop {ServiceName}", true);
        WaitStopped();
        Directory.CreateDirectory(InstallDir);
        if (File.Exists(InstalledExe))
        {
            var old = Path.Combine(InstallDir, $"BraraNo.old{DateTime.Now.Ticks}.exe");
            File.Move(InstalledExe, old); // فایل در حال اجرا را نمی‌شود کپی کرد، اول منتقل می‌شود
        }
        File.Copy(self, InstalledExe, true);
        if (ServiceInstalled())
            Sc($@"config {ServiceName} binPath= ""\""{InstalledExe}\"" --service""", true);
        Sc($"start {ServiceName}", true);
        return new JsonObject { ["ok"] = true, ["message"] = "نسخهٔ " + Worker.Version + " نصب شد. از این به بعد به‌روزرسانی خودکار است." };
    }

    /// <summary>
    /// Removes the service and the logon Run value, clears the pairing fields in the config and
    /// saves a fresh AgentStatus. The installed files are left in place.
    /// </summary>
    public static JsonObject Unpair()
    {
        if (!IsAdmin()) return Fail("دسترسی مدیر لازم است");
        Sc($"stop {ServiceName}", true);
        WaitStopped();
        Sc($"delete {ServiceName}", true);
        using (var run = Registry.LocalMachine.OpenSubKey(RunKey, true))
            run?.DeleteValue(RunName, false);
        var cfg = AgentConfig.Load();
        cfg.Token = null; cfg.AgentId = null; cfg.AccountName = null;
        cfg.Save();
        new AgentStatus().Save();
        return new JsonObject { ["ok"] = true, ["message"] = "اتصال قطع و سرویس حذف شد." };
    }

    /// Self-check: whether this machine reaches the accounting database, the site, and whether the service runs.
    public static JsonObject SelfTest()
    {
        // No admin check is made here; each check records a step instead of returning early, so
        // every check runs.
        var cfg = AgentConfig.Load();
        var steps = new JsonArray();
        bool allOk = true;

        // Appends one step; allOk is ANDed, so a single failing step makes the overall result
        // false.
        void Step(string name, bool ok, string detail)
        {
            steps.Add(new JsonObject { ["name"] = name, ["ok"] = ok, ["detail"] = detail });
            allOk &= ok;
        }

        // ۱) دیتابیس نرم‌افزار حسابداری
        try
        {
            var info = cfg.Db().Info();
            var dbs = (JsonArray)info["databases"]!;
            Step("دیتابیس حسابداری", dbs.Count > 0,
                 dbs.Count > 0 ? string.Join("، ", dbs.Select(d => $"{d!["name"]} (نسخهٔ {d["sepidarVersion"]}، {d["vouchers"]} سند)"))
                               : "دیتابیس حسابداری پیدا نشد");
        }
        catch (Exception e) { Step("دیتابیس حسابداری", false, e.Message); }

        // ۲) اتصال به syronor
        using var http = Worker.Http(cfg);
        try
        {
            var res = http.GetAsync("api/tool/v1/sepidar/agent/ping").Result;
            JsonObject? body = null;
            // An empty or non-JSON body is tolerated; the status code then drives the detail.
            try { body = res.Content.ReadFromJsonAsync<JsonObject>().Result; } catch { }
            if (res.IsSuccessStatusCode)
                Step("ارتباط با syronor", true, body?["accountName"] is null ? "متصل" : $"متصل به حساب «{body["accountName"]}»");
            else if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                Step("ارتباط با syronor", false, cfg.Token is null ? "هنوز جفت نشده" : "اتصال این نصب در syronor باطل شده است");
            else
                Step("ارتباط با syronor", false, $"پاسخ نامعتبر ({(int)res.StatusCode})");
        }
        catch (Exception e)
        {
            Step("ارتباط با syronor", false, "سایت در دسترس نیست: " + (e.InnerException?.Message ?? e.Message));
        }

        // ۳) سرویس
        Step("سرویس ویندوز", ServiceRunning(), ServiceRunning() ? "در حال اجرا" : "اجرا نمی‌شود");

        return new JsonObject { ["ok"] = allOk, ["steps"] = steps };
    }

    /// <summary>
    /// Runs sc query and looks for the word RUNNING in its output; if the process cannot start, the
    /// result is false.
    /// </summary>
    public static bool ServiceRunning()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("sc.exe", $"query {ServiceName}")
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true })!;
            var o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o.Contains("RUNNING");
        }
        catch { return false; }
    }

    private static void WaitStopped()
    {
        // Polls every 500 ms, up to 20 times (about 10 s), then pauses another 500 ms. It returns
        // silently even if the service is still running.
        for (int i = 0; i < 20 && ServiceRunning(); i++) Thread.Sleep(500);
        Thread.Sleep(500);
    }

    /// <summary>
    /// Captures sc.exe's output. Unless ignore is set, a nonzero exit throws AgentError naming the
    /// sc verb (the first word of args) and including the combined output.
    /// </summary>
    private static void Sc(string args, bool ignore = false)
    {
        // sc.exe از خودِ ویندوز می‌آید — نیازی به PowerShell نیست؛ سریع و بدون پنجره.
        using var p = Process.Start(new ProcessStartInfo("sc.exe", args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true })!;
        var o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0 && !ignore)
            throw new AgentError("sc " + args.Split(' ')[0] + ": " + o.Trim());
    }

    /// <summary>
    /// The {ok, message} shape matches the "ok" check in RunAction.
    /// </summary>
    private static JsonObject Fail(string m) => new() { ["ok"] = false, ["message"] = m };
    /// <summary>
    /// Wraps in quotes only if there is a space or quote and escapes inner quotes, so `a b` becomes
    /// `"a b"`.
    /// </summary>
    private static string Quote(string s) => s.Contains(' ') || s.Contains('"') ? "\"" + s.Replace("\"", "\\\"") + "\"" : s;
    /// <summary>
    /// Returns the element after the flag, or null if the flag is absent or last. For example, in
    /// ["--setup","X","--site","u"], --site yields "u".
    /// </summary>
    private static string? Opt(string[] a, string name)
    {
        int i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }
}
