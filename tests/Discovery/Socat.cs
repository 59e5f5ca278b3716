using System.Diagnostics;
using System.Text;

namespace Outreach.Tests.Discovery;

/// <summary>A pseudo-terminal from socat; what the test writes to <see cref="Write"/> comes out of the port.</summary>
sealed class Socat : IDisposable
{
    readonly Process _process;

    public string Port { get; } = Path.Combine(Path.GetTempPath(), "outreach-tty-" + Guid.NewGuid().ToString("N"));

    public Socat()
    {
        _process = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} STDIO")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        for (var waited = 0; !File.Exists(Port) && waited < 100; waited++)
            Thread.Sleep(50);
    }

    public void Write(string text)
    {
        _process.StandardInput.Write(text);
        _process.StandardInput.Flush();
    }

    /// <summary>What came in on the port, read until <paramref name="count"/> characters or 5 s of silence.</summary>
    public string Read(int count)
    {
        var buffer = new char[count];
        var read = 0;
        while (read < count)
        {
            var next = _process.StandardOutput.ReadAsync(buffer, read, count - read);
            if (!next.Wait(TimeSpan.FromSeconds(5))) break;
            read += next.Result;
        }
        return new string(buffer, 0, read);
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
