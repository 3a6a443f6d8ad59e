/*
 * Decodes video packets into frozen Bgra32 bitmaps by sending them through the pipes of a helper
 * process. The helper starts on the first decode and is then reused. Each exchange writes a packet
 * and reads back a header and pixels. A timeout or an explicit call to Dispose kills the helper,
 * and after that no decode can run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using EllaRel.Transport;

namespace EllaRel.Windows;

internal sealed class WindowsVideoDecoder : IDisposable
{
    private static readonly string Helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Connect.VideoHost.exe");
    private readonly object gate = new();
    private Process process;
    private bool disposed;
    private int decoding;
    public static bool Available => Environment.Is64BitOperatingSystem && File.Exists(Helper);
    /// <summary>
    /// Allows one decode at a time: a concurrent caller gets an exception instead of waiting in
    /// line, and the flag is cleared in finally.
    /// </summary>
    public Task<BitmapSource> DecodeAsync(byte[] packet) { if (Interlocked.CompareExchange(ref decoding, 1, 0) != 0) throw new InvalidOperationException("A video decode is already in flight"); return Task.Run(() => { try { return Decode(packet); } finally { Interlocked.Exchange(ref decoding, 0); } }); }
    private BitmapSource Decode(byte[] packet)
    {
        Process current;
        // Standard error is read and discarded so its pipe does not fill up.
        lock (gate) { if (disposed) throw new ObjectDisposedException(nameof(WindowsVideoDecoder)); if (packet == null || packet.Length < 10 || packet.Length > VideoPacket.MaxPacket) throw new IOException("Invalid video packet"); if (process == null) { var startInfo = new ProcessStartInfo(Helper, "--decode " + Process.GetCurrentProcess().Id) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }; process = Process.Start(startInfo); process.ErrorDataReceived += (_, __) => { }; process.BeginErrorReadLine(); } current = process; }
        // After 5000 ms this disposes the whole decoder, which kills the helper and makes a
        // blocked read fail.
        using var timeout = new Timer(_ => Dispose(), null, 5000, Timeout.Infinite);
        var output = new BinaryWriter(current.StandardInput.BaseStream);
        var input = new BinaryReader(current.StandardOutput.BaseStream);
        // A request is a 4-byte little-endian length followed by the packet bytes.
        output.Write(packet.Length); output.Write(packet); output.Flush();
        if (input.ReadInt32() != 0x31524344) throw new IOException("Invalid decoder response");
        var width = input.ReadInt32(); var height = input.ReadInt32(); var bytes = input.ReadInt32();
        // Each side must be even and between 64 and 1920. The byte count must be zero or
        // width*height*4, so 640x480 needs 1,228,800.
        if (width < 64 || height < 64 || width > 1920 || height > 1920 || ((width | height) & 1) != 0 || (bytes != 0 && bytes != checked(width * height * 4))) throw new IOException("Invalid decoded geometry");
        // Zero bytes means the helper sent no picture, and the caller gets null.
        if (bytes == 0) return null;
        var pixels = input.ReadBytes(bytes); if (pixels.Length != bytes) throw new EndOfStreamException();
        // Checks again so that a timeout during the read cannot still produce an image.
        lock (gate) if (disposed) throw new ObjectDisposedException(nameof(WindowsVideoDecoder));
        var image = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
        // Freezing lets the bitmap be used from threads other than the Task.Run worker.
        image.Freeze();
        return image;
    }
    public void Dispose()
    {
        Process toStop;
        // Sets disposed and clears the process under the gate, so later decodes throw and a second
        // Dispose returns early.
        lock (gate) { disposed = true; toStop = process; process = null; }
        if (toStop == null) return; try { if (!toStop.HasExited) toStop.Kill(); } catch { }
        try { toStop.Dispose(); } catch { }
    }
}
