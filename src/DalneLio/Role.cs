using System.Security.Cryptography;
using System.Security.Principal;

namespace DalneLio;

/// <summary>What this executable is doing.</summary>
internal enum Mode { Legacy, Service, Agent, Ui }

/// <summary>Which part of the program this process is, and what the parts share.</summary>
internal static class Role
{
    public static Mode Mode = Mode.Legacy;
    public static bool IsAgent => Mode == Mode.Agent;
    public static bool IsUi => Mode == Mode.Ui;

    /// <summary>The local pipe between the agent and the tray companion.</summary>
    public const string PipeName = "DalneLioUi";

    /// <summary>Whether the DalneLioSvc Windows service is registered on this computer.</summary>
    public static bool ServiceInstalled()
    {
        using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\DalneLioSvc");
        return k != null;
    }
}
