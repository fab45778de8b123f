// Stand-in for Windows' registry off Windows, with only the members the program calls: each key is
// a folder and each value a file, under the root folder IXVOZO_REGISTRY (default: ixvozo-registry in
// the temp folder). stubs/sc.exe keeps its services in the same root.
namespace Microsoft.Win32;

public static class Registry
{
    public static RegistryKey LocalMachine => new(Path.Combine(Environment.GetEnvironmentVariable("IXVOZO_REGISTRY") ??
        Path.Combine(Path.GetTempPath(), "ixvozo-registry"), "HKLM"));
}

public sealed class RegistryKey(string dir) : IDisposable
{
    private string Sub(string name) => Path.Combine(dir, name.Replace('\\', '/'));

    public RegistryKey? OpenSubKey(string name, bool writable = false) =>
        Directory.Exists(Sub(name)) ? new(Sub(name)) : null;

    public RegistryKey CreateSubKey(string name) => new(Directory.CreateDirectory(Sub(name)).FullName);

    public string[] GetValueNames() => Directory.GetFiles(dir).Select(Path.GetFileName).ToArray()!;

    public void SetValue(string name, object value) => File.WriteAllText(Sub(name), value.ToString());

    public void DeleteValue(string name, bool throwOnMissingValue) => File.Delete(Sub(name));

    public void Dispose() { }
}
