using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace DocHelper.Tests;

// Runs DocHelper.exe under mono on the display that xvfb-run gives, with stubs/ first on PATH,
// against stubs/DocServer, and answers its dialogs with xdotool.
public class DocHelperTests : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    readonly string _temp = Directory.CreateTempSubdirectory().FullName;
    readonly List<Process> _processes = new();
    readonly StringBuilder _serverLog = new();
    readonly int _port;

    string TempDir => Path.Combine(_temp, "tmp");
    string Documents => Path.Combine(_temp, "docs");

    public DocHelperTests()
    {
        Directory.CreateDirectory(TempDir);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Start("dotnet", _serverLog, Path.Combine(Root, "stubs/DocServer/bin/Debug/net10.0/DocServer.dll"), _port.ToString(), Documents, "secret");
        Assert.True(WaitFor(() => Read(_serverLog).Contains("listening")));
    }

    [Fact]
    public void InstallRegistersProtocolOnlyOnce()
    {
        Answer(RunDocHelper(new(), "/install"), "安装成功");
        var key = Path.Combine(_temp, "registry", "ClassesRoot", "traedoc");
        Assert.Contains("URL Protocol", File.ReadAllText(Path.Combine(key, "values.xml")));
        var command = XDocument.Load(Path.Combine(key, "shell", "open", "command", "values.xml")).Descendants("value").Single().Value;
        Assert.EndsWith("\"%1\"", command);
        Answer(RunDocHelper(new(), "/install"), "提示");
    }

    [Fact]
    public void WithoutLinkAsksToStartFromBrowser()
    {
        Answer(RunDocHelper(new()), "文档云管家");
        Assert.DoesNotContain("/api/", Read(_serverLog));
    }

    [Fact]
    public void EditsAndSyncsEverySaveUntilOk()
    {
        string stored = Path.Combine(Documents, "1", "报告.docx");
        Directory.CreateDirectory(Path.GetDirectoryName(stored)!);
        File.WriteAllText(stored, "原始内容");
        var output = new StringBuilder();
        var app = RunDocHelper(output, $"traedoc://edit?id=1&token=secret&host=http%3A%2F%2F127.0.0.1%3A{_port}%2F");
        Assert.True(WaitFor(() => Dialog("文档云管家 - 本地同步助手") != null));
        string local = Path.Combine(TempDir, "TraeDocCloudKeeper", "报告.docx");
        Assert.True(WaitFor(() => Read(output).Contains("xdg-open: " + local)));
        Assert.Equal("原始内容", File.ReadAllText(local));

        File.WriteAllText(local, "新内容");
        Assert.True(WaitFor(() => File.ReadAllText(stored) == "新内容"));
        File.WriteAllText(local, "");
        Assert.False(WaitFor(() => Read(_serverLog).Split("agent_upload").Length > 2, 5));

        Answer(app, "文档云管家 - 本地同步助手");
        Assert.False(File.Exists(local));
    }

    [Fact]
    public void MissingParameterOrRefusedDownloadEndsInErrorDialog()
    {
        Answer(RunDocHelper(new(), $"traedoc://edit?id=1&host=http%3A%2F%2F127.0.0.1%3A{_port}"), "文档云管家 - 错误");
        Assert.DoesNotContain("/api/", Read(_serverLog));

        Directory.CreateDirectory(Path.Combine(Documents, "1"));
        File.WriteAllText(Path.Combine(Documents, "1", "a.docx"), "内容");
        Answer(RunDocHelper(new(), $"traedoc://edit?id=1&token=wrong&host=http%3A%2F%2F127.0.0.1%3A{_port}"), "文档云管家 - 错误");
        Assert.Contains("download?id=1 401", Read(_serverLog));
        string localDir = Path.Combine(TempDir, "TraeDocCloudKeeper");
        Assert.True(!Directory.Exists(localDir) || Directory.GetFiles(localDir).Length == 0);
    }

    Process RunDocHelper(StringBuilder output, params string[] args) =>
        Start("mono", output, [Path.Combine(Root, "src/office_com_addin/DocHelper/bin/Debug/net48/DocHelper.exe"), .. args]);

    Process Start(string file, StringBuilder output, params string[] args)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true };
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
        info.Environment["TMPDIR"] = TempDir;
        info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(_temp, "registry");
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        _processes.Add(process);
        return process;
    }

    // 等到标题为 title 的对话框出现，按下它的 OK，再等程序结束
    static void Answer(Process app, string title)
    {
        Assert.True(WaitFor(() => Dialog(title) != null), "no dialog " + title);
        string? ok = null;
        Assert.True(WaitFor(() => (ok = Dialog("OK")) != null));
        Xdotool("key", "--window", ok!, "Return");
        Assert.True(app.WaitForExit(30000));
    }

    static string? Dialog(string title) =>
        Xdotool("search", "--name", ".").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(id => Xdotool("getwindowname", id).TrimEnd('\n') == title);

    static string Xdotool(params string[] args)
    {
        var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return output;
    }

    static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(200);
        }
        return true;
    }

    static string Read(StringBuilder log) { lock (log) return log.ToString(); }

    public void Dispose()
    {
        foreach (var process in _processes.Where(p => !p.HasExited)) process.Kill(true);
        Directory.Delete(_temp, true);
    }
}
