using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Runs the backend stand-in on a free loopback port and the program against it, as a person would.
public sealed class Backend : IDisposable
{
    public readonly string Url;
    readonly Process process;
    readonly HttpClient http = new HttpClient();

    public Backend()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = "http://localhost:" + port + "/";
        string dll = Path.Combine(AppContext.BaseDirectory, "Backend.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port) { RedirectStandardOutput = true, RedirectStandardError = true });
        process.OutputDataReceived += (s, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        for (int i = 0; i < 100; i++)
        {
            try { http.GetAsync(Url + "preferences/app-version").Result.EnsureSuccessStatusCode(); return; }
            catch (Exception) { Thread.Sleep(200); }
        }
        throw new Exception("backend did not start");
    }

    public string Get(string path) => http.GetStringAsync(Url + path).Result;

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
    }
}

public static class ProgramSession
{
    public static string NewDataFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "program-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    // Starts the program, sends the commands (then quit), and returns all it printed.
    public static string Run(Backend backend, string dataFolder, params string[] commands)
    {
        var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Program.dll") + "\" --backend " + backend.Url + " --data \"" + dataFolder + "\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var process = Process.Start(info);
        var output = new System.Text.StringBuilder();
        process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        foreach (var command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.WriteLine("quit");
        if (!process.WaitForExit(120000)) { process.Kill(); throw new Exception("program did not quit:\n" + output); }
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        lock (output) return output.ToString();
    }
}
