using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Runs the backend stand-in on a free loopback port and the program against it, as a person would.
public sealed class Backend : IDisposable
{
    public readonly string Url;
    readonly Process process;
    readonly HttpClient http = new HttpClient();

    // seed: another seed file than the backend's own; port: a given port (e.g. a stopped backend's) instead of a free one.
    public Backend(string seed = null, int port = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = "http://localhost:" + port + "/";
        string dll = Path.Combine(AppContext.BaseDirectory, "Backend.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + (seed == null ? "" : " \"" + seed + "\""))
            { RedirectStandardOutput = true, RedirectStandardError = true });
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

    // The commands of a first login (the terms of use are agreed to), then the given ones.
    public static string[] Login(string user, string password, params string[] then)
    {
        return new[] { "until LoginButton", "type UsernameEntry " + user, "type PasswordEntry " + password, "click LoginButton",
            "until ToSModal_Agree", "click ToSModal_SignToggle", "click ToSModal_Agree" }.Concat(then).ToArray();
    }

    // Starts the program with the settings (and extra arguments) and sends it the commands.
    public static Process Start(string backendUrl, string dataFolder, string extra, StringBuilder output, IEnumerable<string> commands)
    {
        var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Program.dll") + "\" --backend " + backendUrl
            + " --data \"" + dataFolder + "\" " + extra) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        var process = Process.Start(info);
        process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        foreach (var command in commands) process.StandardInput.WriteLine(command);
        return process;
    }

    // Sends quit, waits for the program to end with exit code 0 and no `until` timed out, and returns all it printed.
    // A test that waits for something that must not come uses `wait`.
    public static string Finish(Process process, StringBuilder output)
    {
        process.StandardInput.WriteLine("quit");
        if (!process.WaitForExit(120000)) { process.Kill(); throw new Exception("program did not quit:\n" + output); }
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        lock (output)
        {
            Assert.DoesNotContain("until: timed out", output.ToString());
            return output.ToString();
        }
    }

    public static string Run(string backendUrl, string dataFolder, string extra, params string[] commands)
    {
        var output = new StringBuilder();
        using var process = Start(backendUrl, dataFolder, extra, output, commands);
        return Finish(process, output);
    }

    // Starts the program, sends the commands (then quit), and returns all it printed.
    public static string Run(Backend backend, string dataFolder, params string[] commands)
    {
        return Run(backend.Url, dataFolder, "", commands);
    }
}
