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
    /// <summary>
    /// Five levels up from bin/Debug/&lt;framework&gt;/ under tests/DocHelper.Tests is the
    /// repository root, which the stub and DocHelper paths are built from.
    /// </summary>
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
        // Binding port 0 lets the system choose a free port. The listener is stopped right away so
        // DocServer can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Start("dotnet", _serverLog, Path.Combine(Root, "stubs/DocServer/bin/Debug/net10.0/DocServer.dll"), _port.ToString(), Documents, "secret");
        // Waiting for the listening line means no test sends a request before the server accepts
        // connections.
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
        // 文件名中编码的分隔符不让文档离开 TraeDocCloudKeeper
        string stored = Path.Combine(Documents, "1", "周报%2F报告.docx");
        Directory.CreateDirectory(Path.GetDirectoryName(stored)!);
        File.WriteAllText(stored, "原始内容");
        var output = new StringBuilder();
        string link = $"traedoc://edit?id=1&token=secret&host=http%3A%2F%2F127.0.0.1%3A{_port}%2F";
        var app = RunDocHelper(output, link);
        Assert.True(WaitFor(() => Windows("文档云管家 - 本地同步助手").Any()));
        string local = Path.Combine(TempDir, "TraeDocCloudKeeper", "报告.docx");
        Assert.True(WaitFor(() => Read(output).Contains("xdg-open: " + local)));
        Assert.Equal("原始内容", File.ReadAllText(local));

        File.WriteAllText(local, "新内容");
        Assert.True(WaitFor(() => File.ReadAllText(stored) == "新内容"));
        File.WriteAllText(local, "");
        // The log still holds a single upload, so saving an empty file must not be uploaded within
        // 5 seconds.
        Assert.False(WaitFor(() => Read(_serverLog).Split("agent_upload").Length > 2, 5));

        // 上传失败时告知用户，下次检查时重传
        File.Delete(stored);
        File.WriteAllText(local, "离线内容");
        Answer(null, "文档云管家 - 错误");
        File.WriteAllText(stored, "");
        Assert.True(WaitFor(() => File.ReadAllText(stored) == "离线内容"));

        // 保存后立即按确定，这次保存也会上传
        File.WriteAllText(local, "最后内容");
        Answer(app, "文档云管家 - 本地同步助手");
        Assert.Equal("最后内容", File.ReadAllText(stored));
        Assert.False(File.Exists(local));

        // 最后一次保存未能上传时保留本地副本
        app = RunDocHelper(new(), link);
        Assert.True(WaitFor(() => Windows("文档云管家 - 本地同步助手").Any()));
        // This makes the upload on OK fail. DocHelper may show several error dialogs before it
        // exits, so they are answered every 3 seconds.
        File.Delete(stored);
        File.WriteAllText(local, "未同步内容");
        Answer(null, "文档云管家 - 本地同步助手");
        while (!app.WaitForExit(3000)) Answer(null, "文档云管家 - 错误");
        Assert.Equal("未同步内容", File.ReadAllText(local));
    }

    [Fact]
    public void MissingParameterOrRefusedDownloadEndsInErrorDialog()
    {
        Answer(RunDocHelper(new(), $"traedoc://edit?id=1&host=http%3A%2F%2F127.0.0.1%3A{_port}"), "文档云管家 - 错误");
        Assert.DoesNotContain("/api/", Read(_serverLog));

        Directory.CreateDirectory(Path.Combine(Documents, "1"));
        File.WriteAllText(Path.Combine(Documents, "1", "a.docx"), "内容");
        Answer(RunDocHelper(new(), $"traedoc://edit?id=1&token=wrong&host=http%3A%2F%2F127.0.0.1%3A{_port}"), "文档云管家 - 错误");
        // The wrong token gets a 401 on the download request, and no local copy may be left
        // behind.
        Assert.True(WaitFor(() => Read(_serverLog).Contains("download?id=1 401")));
        string localDir = Path.Combine(TempDir, "TraeDocCloudKeeper");
        Assert.True(!Directory.Exists(localDir) || Directory.GetFiles(localDir).Length == 0);
    }

    Process RunDocHelper(StringBuilder output, params string[] args) =>
        Start("mono", output, [Path.Combine(Root, "src/office_com_addin/DocHelper/bin/Debug/net48/DocHelper.exe"), .. args]);

    Process Start(string file, StringBuilder output, params string[] args)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true };
        // Commands DocHelper runs, such as xdg-open, resolve to stubs/ first, and those stubs
        // print the lines the tests wait for.
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
        // Under mono, Path.GetTempPath follows TMPDIR, so the local copies land in this test's
        // folder.
        info.Environment["TMPDIR"] = TempDir;
        // Mono's registry emulation writes here, which lets InstallRegistersProtocolOnlyOnce read
        // the keys as files.
        info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(_temp, "registry");
        var process = Process.Start(info)!;
        // Output arrives on another thread, so appends and Read lock the same builder.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        _processes.Add(process);
        return process;
    }

    // 等到标题为 title 的对话框出现，点它的 OK，再等程序（若给出）结束；
    // Mono 紧接着对话框建它的 OK 按钮，按钮的窗口号在对话框之后最近
    static void Answer(Process? app, string title)
    {
        string? ok = null;
        Assert.True(WaitFor(() => Windows(title).FirstOrDefault() is string dialog &&
            (ok = Windows("OK").Where(id => long.Parse(id) > long.Parse(dialog)).MinBy(long.Parse)) != null), "no dialog " + title);
        Xdotool("mousemove", "--window", ok!, "5", "5", "click", "1");
        Assert.True(app?.WaitForExit(30000) ?? true);
    }

    static IEnumerable<string> Windows(string title) =>
        Xdotool("search", "--onlyvisible", "--name", ".").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(id => Xdotool("getwindowname", id).TrimEnd('\n') == title);

    static string Xdotool(params string[] args)
    {
        var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is read to the end before waiting, so a full pipe cannot block xdotool.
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
        // Killing the whole tree also stops processes started by mono, before their temp folder is
        // deleted.
        foreach (var process in _processes.Where(p => !p.HasExited)) process.Kill(true);
        Directory.Delete(_temp, true);
    }
}
