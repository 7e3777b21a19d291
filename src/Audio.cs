/*
 * The computer's sound for the technician. While on, a background loop records from the default
 * recording device through the waveIn API (16-bit mono PCM, a lower rate in low bandwidth) into a
 * few buffers it keeps cycling, and sends each filled buffer as an "audio" message. It stops when
 * turned off or when the session ends.
 */
using System.Runtime.InteropServices;

static class Audio
{
    const uint WAVE_MAPPER = 0xFFFFFFFF, WHDR_DONE = 1;
    const int Buffers = 4;

    [StructLayout(LayoutKind.Sequential)]
    struct WAVEFORMATEX { public ushort wFormatTag, nChannels; public uint nSamplesPerSec, nAvgBytesPerSec; public ushort nBlockAlign, wBitsPerSample, cbSize; }
    [StructLayout(LayoutKind.Sequential)]
    struct WAVEHDR { public nint lpData; public uint dwBufferLength, dwBytesRecorded; public nint dwUser; public uint dwFlags, dwLoops; public nint lpNext, reserved; }

    [DllImport("winmm.dll")] static extern int waveInOpen(out nint h, uint device, ref WAVEFORMATEX format, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")] static extern int waveInPrepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveInAddBuffer(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveInStart(nint h);
    [DllImport("winmm.dll")] static extern int waveInReset(nint h);
    [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveInClose(nint h);

    static readonly int flagsAt = (int)Marshal.OffsetOf<WAVEHDR>(nameof(WAVEHDR.dwFlags));
    static readonly object gate = new();
    static CancellationTokenSource stop = new();
    static Task running = Task.CompletedTask;
    static int rate;

    /// <summary>Turns the sound on (at the rate for lowBw) or off.</summary>
    public static void Update(bool on, bool lowBw)
    {
        lock (gate)
        {
            int r = lowBw ? 8000 : 22050;
            if (on && r == rate && !stop.IsCancellationRequested && !running.IsCompleted) return;
            stop.Cancel();
            if (!on) return;
            rate = r;
            stop = new CancellationTokenSource();
            var (prev, token) = (running, stop.Token);
            // A new recording opens the device only after the previous one has closed it.
            running = Task.Run(async () => { await prev; await Record(r, token); });
        }
    }

    static async Task Record(int rate, CancellationToken stop)
    {
        var format = new WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = (uint)rate,
            nAvgBytesPerSec = (uint)rate * 2, nBlockAlign = 2, wBitsPerSample = 16 };
        int err = waveInOpen(out nint wave, WAVE_MAPPER, ref format, 0, 0, 0);
        if (err != 0) { Log.Write("sound: the recording device did not open (error " + err + ")"); return; }
        // Each buffer holds a fifth of a second, right after its header.
        int size = Marshal.SizeOf<WAVEHDR>(), len = rate / 5 * 2;
        var hdrs = new nint[Buffers];
        try
        {
            for (int i = 0; i < Buffers; i++)
            {
                hdrs[i] = Marshal.AllocHGlobal(size + len);
                Marshal.StructureToPtr(new WAVEHDR { lpData = hdrs[i] + size, dwBufferLength = (uint)len }, hdrs[i], false);
                waveInPrepareHeader(wave, hdrs[i], size);
                waveInAddBuffer(wave, hdrs[i], size);
            }
            waveInStart(wave);
            for (int i = 0; !stop.IsCancellationRequested && Link.Authorized;)
            {
                // The flags are read first: the device sets WHDR_DONE after the byte count.
                if ((Marshal.ReadInt32(hdrs[i], flagsAt) & WHDR_DONE) == 0) { await Task.Delay(20); continue; }
                var h = Marshal.PtrToStructure<WAVEHDR>(hdrs[i]);
                var pcm = new byte[h.dwBytesRecorded];
                Marshal.Copy(h.lpData, pcm, 0, pcm.Length);
                waveInAddBuffer(wave, hdrs[i], size);
                i = (i + 1) % Buffers;
                await Link.SendJson(new { t = "audio", rate, d = Convert.ToBase64String(pcm) });
            }
        }
        finally
        {
            waveInReset(wave);
            foreach (nint hdr in hdrs)
                if (hdr != 0) { waveInUnprepareHeader(wave, hdr, size); Marshal.FreeHGlobal(hdr); }
            waveInClose(wave);
        }
    }
}
