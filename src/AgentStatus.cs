/*
 * Records the outcome of the latest site check as status.json in the config folder, and each Save
 * overwrites it whole.
 */
using System.Text.Json;

namespace IxvoZo;

/// What the service last saw of the site.
public class AgentStatus
{
    public DateTime? When { get; set; }
    public bool Connected { get; set; }
    public string? AccountName { get; set; }
    public string? Message { get; set; }

    public void Save()
    {
        Directory.CreateDirectory(AgentConfig.Dir);
        File.WriteAllText(Path.Combine(AgentConfig.Dir, "status.json"), JsonSerializer.Serialize(this));
    }
}
