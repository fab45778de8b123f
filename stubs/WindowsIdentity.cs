// Stand-in for Windows' accounts off Windows, with only the members the program calls: the
// administrator is root.
namespace System.Security.Principal;

public enum WindowsBuiltInRole { Administrator = 544 }

public class WindowsIdentity
{
    public static WindowsIdentity GetCurrent() => new();
}

public class WindowsPrincipal
{
    public WindowsPrincipal(WindowsIdentity identity) { }

    public bool IsInRole(WindowsBuiltInRole role) => Environment.IsPrivilegedProcess;
}
