/*
 * The whole program as a user starts it on Linux: stubs/start installs and runs it beside the
 * Portal stand-in, with a process that looks like the assistant app, and later launches forward
 * their commands to the running instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CodexOfficialUsage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EndToEndTest
{
    static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(EndToEndTest).Assembly.Location), "../../../.."));
    static readonly string Home = Path.Combine(Path.GetTempPath(), "codex-e2e-" + Guid.NewGuid().ToString("N"));

    static Process Start(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
        info.EnvironmentVariables["CODEX_HOME"] = Home;
        return Process.Start(info);
    }

    static bool Answers() { try { using (new System.Net.Sockets.TcpClient("127.0.0.1", 8443)) return true; } catch { return false; } }

    static void Run(string command)
    {
        using (var launch = Start(Path.Combine(Repo, "stubs/start"), command))
        {
            if (launch.WaitForExit(60000)) return;
            launch.Kill();
            throw new TimeoutException(command + " did not reach the running instance");
        }
    }

    /// <summary>Sends the command through a later launch and waits for the file it writes.</summary>
    static Dictionary<string, object> Ask(string command, string file, Func<Dictionary<string, object>, bool> ready = null)
    {
        string path = Path.Combine(Program.DataDir, file);
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(500))
        {
            File.Delete(path);
            Run(command);
            for (int i = 0; i < 20 && !File.Exists(path); i++) Thread.Sleep(250);
            var data = File.Exists(path) ? Json.Decode(File.ReadAllText(path)) : null;
            if (data != null && (ready == null || ready(data))) return data;
        }
        throw new TimeoutException(command);
    }

    [Fact]
    public void InstalledAppServesForwardedCommands()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Program.DataDir);
        new Settings { Url = "https://localhost:8443", Key = "sk-sample-portal-key" }.Save();
        Process portal = null, codex = null, app = null;
        try
        {
            portal = Start("node", "\"" + Path.Combine(Repo, "stubs/portal.mjs") + "\" 8443 \"" + Path.Combine(Repo, "stubs/portal-data.json") + "\"");
            // Started through sh, since Mono would turn the backslashes of the file name into slashes.
            codex = Start("/bin/sh", "-c 'cp /bin/sleep \"$CODEX_HOME/x\\OpenAI.Codex_1.0_x64__test\\ChatGPT.exe\" && exec \"$CODEX_HOME/x\\OpenAI.Codex_1.0_x64__test\\ChatGPT.exe\" 300'");
            for (int i = 0; i < 40 && !Answers(); i++) Thread.Sleep(250);
            app = Start(Path.Combine(Repo, "stubs/start"), "");
            for (int i = 0; i < 120 && !File.Exists(Path.Combine(Program.DataDir, "binding.json")); i++) Thread.Sleep(250);
            var status = Ask("--status", "ui-diagnostics.json", d => Json.Str(Json.At(d, "usageMode")) == "cpa");
            Assert.Equal(true, Json.At(status, "codexRunning"));
            Assert.Equal(true, Json.At(Ask("--details", "ui-diagnostics.json"), "detailsVisible"));
            var independent = Ask("--independent-test", "independent-diagnostics.json");
            Assert.Equal(true, Json.At(independent, "circleVisible"));
            Assert.Equal(true, Json.At(independent, "circleStayedInPlace"));
            Assert.Equal(true, Json.At(Ask("--menu-test", "menu-diagnostics.json"), "itemFound"));
            Run("--stop");
            Assert.True(app.WaitForExit(30000));
        }
        finally
        {
            foreach (var process in new[] { app, codex, portal }) if (process != null) { try { if (!process.HasExited) process.Kill(); } catch { } process.Dispose(); }
        }
    }
}
