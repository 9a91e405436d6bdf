/*
 * Test helpers that run the built programs as child processes. Cli gives each test a fresh temp
 * folder with its own HOME and work folder, then runs roustabout or bash there with stubs/bin
 * ahead of PATH and a fixed git identity. It feeds standard input and hands back the exit code
 * with stdout and stderr merged. StubServer starts the built StubServer on a free loopback port,
 * optionally on an edited copy of data.json, and waits until it answers. It then reads issues back
 * with alice's basic login. Disposing a Cli deletes its folder; disposing a StubServer kills the
 * process tree and removes any edited copy.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace roustabout.Tests;

/// <summary>
/// Runs the built program in a temp folder, with stubs/bin first on PATH and HOME in the folder.
/// </summary>
public sealed class Cli : IDisposable
{
    /// <summary>
    /// Climbs from the test output folder to the first ancestor holding stubs/bin; if there is
    /// none, dir reaches null past the filesystem root and Path.Combine throws.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Must match the configuration the projects were built in, or Output points at dlls that are
    /// not there.
    /// </summary>
    static readonly string Config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";

    public string Dir { get; } = Directory.CreateTempSubdirectory("roustabout-").FullName;
    public string Home => Path.Combine(Dir, "home");
    public string Work { get; set; }
    public Dictionary<string, string> Env { get; } = new();

    /// <summary>
    /// Creating home/.roustabout up front lets Settings write settings.json without making folders.
    /// </summary>
    public Cli()
    {
        Work = Path.Combine(Dir, "work");
        Directory.CreateDirectory(Work);
        Directory.CreateDirectory(Path.Combine(Home, ".roustabout"));
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "bin")))
        {
            dir = Path.GetDirectoryName(dir);
        }
        return dir;
    }

    /// <summary>
    /// For example Output("src", "roustabout.dll") gives Root/src/bin/Debug/net10.0/roustabout.dll,
    /// so the projects must be built before the tests run.
    /// </summary>
    public static string Output(string project, string dll) => Path.Combine(Root, project, "bin", Config, "net10.0", dll);

    public (int Code, string Out) Run(string input, params string[] args) =>
        Exec("dotnet", new[] { Output("src", "roustabout.dll") }.Concat(args), input, Work);

    /// <summary>
    /// A bash script in the working folder, for setting up repositories; it must succeed.
    /// </summary>
    public string Sh(string script)
    {
        // With -e, bash stops at the first failing command, and the assert shows the collected
        // output as its message.
        var (code, output) = Exec("bash", new[] { "-ec", script }, "", Work);
        Assert.True(code == 0, output);
        return output;
    }

    /// <summary>
    /// Overwrites the whole settings file; nothing already in it is kept.
    /// </summary>
    public void Settings(JsonObject settings) => File.WriteAllText(Path.Combine(Home, ".roustabout", "settings.json"), settings.ToJsonString());

    /// <summary>
    /// Paths are relative to Work, so tests reach the settings file as
    /// ../home/.roustabout/settings.json.
    /// </summary>
    public JsonNode Read(string relative) => JsonNode.Parse(File.ReadAllText(Path.Combine(Work, relative)));

    (int, string) Exec(string file, IEnumerable<string> args, string input, string cwd)
    {
        var info = new ProcessStartInfo(file) { WorkingDirectory = cwd, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args)
        {
            info.ArgumentList.Add(a);
        }
        // The colon separator assumes a Unix PATH; stubs/bin comes first so its commands shadow
        // any real ones of the same name.
        info.Environment["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        info.Environment["HOME"] = Home;
        // HOME points at the empty temp home with no git config, so commits need this identity
        // from the environment.
        info.Environment["GIT_AUTHOR_EMAIL"] = info.Environment["GIT_COMMITTER_EMAIL"] = "dev@example.com";
        info.Environment["GIT_AUTHOR_NAME"] = info.Environment["GIT_COMMITTER_NAME"] = "dev";
        // Applied last, so a test's Env can override PATH, HOME or the git identity.
        foreach (var (key, value) in Env)
        {
            info.Environment[key] = value;
        }
        var output = new StringBuilder();
        using var p = new Process { StartInfo = info };
        // Output and error events arrive on separate threads, hence the lock; lines interleave in
        // arrival order.
        DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (output) output.Append(e.Data + "\n"); };
        p.OutputDataReceived += collect;
        p.ErrorDataReceived += collect;
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        p.StandardInput.Write(input);
        // Closing stdin makes a program that reads past the given input see end of input instead
        // of waiting.
        p.StandardInput.Close();
        if (!p.WaitForExit(180_000))
        {
            p.Kill(true);
            throw new TimeoutException($"{file} {string.Join(" ", args)} did not end:\n{output}");
        }
        // The call without a timeout also waits for the asynchronous output handlers to finish, so
        // no trailing lines are lost.
        p.WaitForExit();
        return (p.ExitCode, output.ToString());
    }

    public void Dispose()
    {
        // Only IOException is ignored; other failures to delete propagate.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>
/// stubs/StubServer on a free port of 127.0.0.1, with the sample data, changed by the test if it
/// gives a change.
/// </summary>
public sealed class StubServer : IDisposable
{
    readonly Process process;
    readonly HttpClient http = new();
    readonly string changed;

    public string Url { get; }

    public StubServer(Action<JsonNode> change = null)
    {
        var data = Path.Combine(Cli.Root, "stubs", "StubServer", "data.json");
        if (change != null)
        {
            var json = JsonNode.Parse(File.ReadAllText(data));
            change(json);
            // Remembered so Dispose can delete the edited copy.
            data = changed = Path.GetTempFileName();
            File.WriteAllText(data, json.ToJsonString());
        }
        // Port 0 lets the system pick a free port, which is released right away so the server can
        // bind it.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Cli.Output("stubs/StubServer", "StubServer.dll"), data, "--urls", Url })
        {
            info.ArgumentList.Add(a);
        }
        process = Process.Start(info);
        // The output pipes are read and discarded so the server does not block once a redirected
        // pipe fills.
        process.OutputDataReceived += (s, e) => { };
        process.ErrorDataReceived += (s, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The /rest middleware answers 401 without a basic login that matches a user in the data.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:alice-token")));
        // Any HTTP answer, whatever its status, counts as started; connection failures retry every
        // 100 ms, and the 301st failure, after about 30 seconds, propagates.
        for (var tries = 0; ; tries++)
        {
            try
            {
                http.GetAsync(Url + "/rest/api/2/project").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (tries < 300)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Jira settings of the sample user alice, for a Cli.
    /// </summary>
    public JsonObject JiraLogin() => new() { ["jira_user"] = "alice", ["jira_pass"] = "alice-token", ["jira_url"] = Url };

    /// <summary>
    /// GetStringAsync throws on a non-success status, so asking for a missing key throws instead of
    /// giving null.
    /// </summary>
    public JsonNode Issue(string key) => JsonNode.Parse(http.GetStringAsync($"{Url}/rest/api/2/issue/{key}").GetAwaiter().GetResult())["fields"];

    public void Dispose()
    {
        process.Kill(true);
        process.Dispose();
        http.Dispose();
        if (changed != null)
        {
            File.Delete(changed);
        }
    }
}
