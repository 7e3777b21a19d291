/*
 * What the code takes from newer .NET and net48 lacks, as C# 14 extension members and two small
 * types (see ../shared/PLATFORM.md). On Windows they do what the newer framework does; under Mono
 * on Linux the pipe is made without an ACL, which Mono refuses there.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;

static class Compat
{
    static readonly ConditionalWeakTable<TextBox, string> placeholders = new();
    internal static float dpi = ScreenDpi();

    static float ScreenDpi()
    {
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return g.DpiX; }
        catch { return 96f; }
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        /// <summary>This program's .exe (Mono itself is the process's image here).</summary>
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(PipeOptions)
    {
        /// <summary>net48's pipe streams take no such flag (and Mono refuses it): left out.</summary>
        public static PipeOptions FirstPipeInstance => PipeOptions.None;
    }

    extension(TextBox box)
    {
        /// <summary>Kept for the box; neither net48 nor Mono draws it.</summary>
        public string PlaceholderText
        {
            get => placeholders.TryGetValue(box, out var t) ? t : "";
            set { placeholders.Remove(box); placeholders.Add(box, value ?? ""); }
        }
    }

    extension(Control c)
    {
        public int LogicalToDeviceUnits(int value) => (int)Math.Round(value * dpi / 96f);
    }
}

namespace System.IO.Pipes
{
    static class NamedPipeServerStreamAcl
    {
        public static NamedPipeServerStream Create(string name, PipeDirection direction, int maxInstances,
            PipeTransmissionMode mode, PipeOptions options, int inBuffer, int outBuffer, PipeSecurity? security) =>
            Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new NamedPipeServerStream(name, direction, maxInstances, mode, options, inBuffer, outBuffer, security)
                : new NamedPipeServerStream(name, direction, maxInstances, mode, options, inBuffer, outBuffer);
    }
}
