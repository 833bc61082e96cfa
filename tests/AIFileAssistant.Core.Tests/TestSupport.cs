/*
 * Helpers shared by the tests: a self-deleting temporary folder, image drawing and decoding with
 * SkiaSharp, running external programs for their output, and a progress sink that records reports
 * synchronously.
 */
using System.Diagnostics;
using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

/// <summary>A temporary folder that is deleted with the test.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named folder under the system temp folder as soon as
    /// it is constructed.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("aifa-test-").FullName;

    /// <summary>
    /// Only builds a path inside the folder; it creates neither the file nor any subfolder in the
    /// name.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // Errors are swallowed so that a file still held open cannot fail an otherwise passing
        // test during cleanup.
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}

/// <summary>Pictures drawn with SkiaSharp, and reading their pixels back.</summary>
internal static class Pictures
{
    /// <summary>
    /// The canvas is disposed before encoding so the drawing is complete in the bitmap; quality
    /// matters for lossy formats such as JPEG, and the path is returned so calls can be nested.
    /// </summary>
    public static string Draw(string path, int width, int height, SKColor background, Action<SKCanvas>? draw = null,
        SKEncodedImageFormat format = SKEncodedImageFormat.Png, int quality = 100)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(background);
            draw?.Invoke(canvas);
        }
        using var data = bitmap.Encode(format, quality);
        System.IO.File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    public static void Rect(SKCanvas canvas, SKColor color, float left, float top, float right, float bottom)
    {
        using var paint = new SKPaint { Color = color };
        canvas.DrawRect(new SKRect(left, top, right, bottom), paint);
    }

    /// <summary>
    /// Decode returns null for an unreadable file, which is turned into an exception naming the
    /// path.
    /// </summary>
    public static SKBitmap Open(string path) => SKBitmap.Decode(path) ?? throw new InvalidOperationException(path);
}

/// <summary>Runs a command-line program and returns what it printed.</summary>
internal static class Command
{
    public static string Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is drained asynchronously while standard output is read, so neither pipe
        // can fill up and stall the child.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit throws with the program's error text, so a failing external tool stops
        // the test at once.
        if (process.ExitCode != 0) throw new InvalidOperationException($"{program} failed: {stderr.Result}");
        return stdout;
    }
}

/// <summary>Records progress reports as they are made (Progress&lt;T&gt; would post them later).</summary>
internal sealed class Recorder<T> : IProgress<T>
{
    private readonly List<T> _reports = new();

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while reports arrive from
    /// other threads.
    /// </summary>
    public IReadOnlyList<T> Reports { get { lock (_reports) return _reports.ToList(); } }

    public void Report(T value) { lock (_reports) _reports.Add(value); }
}
