/*
 * Keeps the agent's site pairing and SQL login as one JSON file under Dir. Load reads that file
 * back and Save overwrites it whole, while Db turns the SQL fields into a database helper.
 */
using System.Text.Json;

namespace IxvoZo;

public class AgentConfig
{
    /// Shared by the elevated copy, the service and the user; IXVOZO_DIR points tests elsewhere.
    public static string Dir => Environment.GetEnvironmentVariable("IXVOZO_DIR") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxvoZo");
    private static string FilePath => Path.Combine(Dir, "config.json");

    public string? SiteUrl { get; set; }
    public string? SqlServer { get; set; }
    public string? SqlUser { get; set; }
    public string? SqlPassword { get; set; }
    public string? Token { get; set; }
    public string? AgentId { get; set; }
    public string? AccountName { get; set; }

    /// <summary>
    /// With no file yet, every property is null, which is the unpaired state.
    /// </summary>
    public static AgentConfig Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(FilePath))! : new();

    public void Save()
    {
        // The folder is created first so that the very first Save succeeds.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }

    /// No SQL login means Windows authentication.
    public SepidarDb Db() => new(SqlServer ?? @".\SEPIDAR", SqlUser, SqlPassword);
}
