/*
 * Runs the service's background loop, which pings the site about once a minute until stopped. Each
 * Ping reloads the config, calls the ping endpoint with the bearer token set by Http, and saves an
 * AgentStatus with the outcome.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;

namespace IxvoZo;

/// The service: every minute it pings the site with the token and saves what it saw.
public class Worker : BackgroundService
{
    /// <summary>
    /// Keeps three parts of the assembly version, for example 1.2.3 from 1.2.3.0.
    /// </summary>
    public static string Version => typeof(Worker).Assembly.GetName().Version!.ToString(3);

    public static HttpClient Http(AgentConfig cfg)
    {
        var http = new HttpClient();
        // The trailing slash makes the relative paths resolve under the site URL.
        if (cfg.SiteUrl is not null) http.BaseAddress = new Uri(cfg.SiteUrl.TrimEnd('/') + "/");
        if (cfg.Token is not null) http.DefaultRequestHeaders.Authorization = new("Bearer", cfg.Token);
        return http;
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            await Ping(stop);
            await Task.Delay(TimeSpan.FromMinutes(1), stop);
        }
    }

    public static async Task Ping(CancellationToken stop = default)
    {
        // Reading the file on each ping picks up a new token after pairing or unpairing without a
        // restart.
        var cfg = AgentConfig.Load();
        var status = new AgentStatus { When = DateTime.Now };
        try
        {
            using var http = Http(cfg);
            var res = await http.GetAsync("api/tool/v1/sepidar/agent/ping", stop);
            status.Connected = res.IsSuccessStatusCode;
            if (status.Connected)
                status.AccountName = (await res.Content.ReadFromJsonAsync<JsonObject>(stop))?["accountName"]?.ToString();
            status.Message = status.Connected ? "متصل" : $"سایت اتصال را نپذیرفت ({(int)res.StatusCode})";
        }
        catch (Exception e) when (e is not OperationCanceledException || !stop.IsCancellationRequested)
        {
            // The inner exception's message usually names the network cause. An HTTP timeout is
            // caught here too, because stop is not set then; a requested stop skips this catch,
            // and no status is saved.
            status.Message = "سایت در دسترس نیست: " + (e.InnerException?.Message ?? e.Message);
        }
        status.Save();
    }
}
