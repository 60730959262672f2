using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DocHelper
{
    /// <summary>
    /// Opens one server document in the local editor, uploads each save back, and deletes the temp
    /// copy when the user confirms in the dialog. A run with "/install" only registers the traedoc
    /// URL scheme.
    /// </summary>
    internal static class Program
    {
        private static string _docId;
        private static string _token;
        private static string _host;
        private static string _localFilePath;
        private static DateTime _lastWriteTime;

        [STAThread]
        static void Main(string[] args)
        {
            // The switch matches in any letter case because of ToLower.
            if (args.Length > 0 && args[0].ToLower() == "/install")
            {
                RegisterProtocol();
                return;
            }

            string url = args.Length > 0 ? args[0] : "";
            if (string.IsNullOrEmpty(url) || !url.StartsWith("traedoc://"))
            {
                MessageBox.Show("请从浏览器中点击【在线编辑】唤起此程序。", "文档云管家", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                bool isMonitoring = false;
                
                ParseUrl(url);
                if (string.IsNullOrEmpty(_docId) || string.IsNullOrEmpty(_token) || string.IsNullOrEmpty(_host))
                {
                    throw new Exception("参数不完整。");
                }

                DownloadFileAsync().GetAwaiter().GetResult();
                
                Process p = new Process();
                p.StartInfo.FileName = _localFilePath;
                p.StartInfo.UseShellExecute = true;
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // Mono 不会回退到 xdg-open，改由 xdg-open 打开文档
                    p.StartInfo.FileName = "xdg-open";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.Arguments = $"\"{_localFilePath}\"";
                }
                p.Start();

                // 开启自动同步监控
                isMonitoring = true;
                Task monitorTask = Task.Run(async () =>
                {
                    while (isMonitoring)
                    {
                        await Task.Delay(2000);
                        if (!File.Exists(_localFilePath)) break;

                        DateTime currentWriteTime = File.GetLastWriteTime(_localFilePath);
                        if (currentWriteTime > _lastWriteTime)
                        {
                            // 可能会被多次保存，稍等一下写入完毕
                            await Task.Delay(1000); 
                            // The timestamp is taken before the 1 s wait and advances only on
                            // success. A save during the wait has a later stamp and is sent on the
                            // next poll, and a failed upload is retried on every poll.
                            if (await UploadFileAsync()) _lastWriteTime = currentWriteTime;
                        }
                    }
                });

                MessageBox.Show("文档已在本地原生应用中打开！\n\n• 请在 WPS/Office 中正常修改。\n• 每次按下【保存 (Ctrl+S)】，助手都会自动将最新内容同步到服务器（可生成历史版本）。\n\n【注意】编辑彻底结束后，请关闭编辑器，并点击本窗口的【确定】按钮结束同步。", "文档云管家 - 本地同步助手", MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                isMonitoring = false;
                // This waits for the loop to exit, including any upload in flight, so it cannot
                // overlap the final upload below.
                monitorTask.Wait();
                // 同步最后一次保存（在线程池上，以免与窗体的同步上下文互锁）；未能上传时保留本地副本
                if (File.GetLastWriteTime(_localFilePath) > _lastWriteTime && !Task.Run(() => UploadFileAsync()).GetAwaiter().GetResult()) _localFilePath = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"发生错误:\n{ex.Message}", "文档云管家 - 错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cleanup();
            }
        }

        private static void ParseUrl(string url)
        {
            var matchId = Regex.Match(url, @"id=([^&]+)");
            var matchToken = Regex.Match(url, @"token=([^&]+)");
            var matchHost = Regex.Match(url, @"host=([^&]+)");
            if (matchId.Success) _docId = Uri.UnescapeDataString(matchId.Groups[1].Value);
            if (matchToken.Success) _token = Uri.UnescapeDataString(matchToken.Groups[1].Value);
            if (matchHost.Success) _host = Uri.UnescapeDataString(matchHost.Groups[1].Value);
            // This strips every trailing slash so that "{_host}/api/..." never contains "//".
            if (_host != null && _host.EndsWith("/")) _host = _host.TrimEnd('/');
        }

        private static HttpClient _httpClient = new HttpClient();

        private static async Task DownloadFileAsync()
        {
            string downloadUrl = $"{_host}/api/doc_cloud_keeper/docs/download?id={_docId}";
            
            // The shared client carries the token in its default headers, so it is set before each
            // request.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);

            var response = await _httpClient.GetAsync(downloadUrl);
            response.EnsureSuccessStatusCode();

            string fileName = $"doc_{_docId}.docx";
            var cd = response.Content.Headers.ContentDisposition;
            if (cd != null && !string.IsNullOrEmpty(cd.FileNameStar))
            {
                fileName = cd.FileNameStar;
            }
            else if (cd != null && !string.IsNullOrEmpty(cd.FileName))
            {
                fileName = cd.FileName.Trim('"');
            }

            // This decodes percent-escapes left in the plain file name, so "a%20b.docx" becomes "a
            // b.docx".
            fileName = Uri.UnescapeDataString(fileName);

            string tempDir = Path.Combine(Path.GetTempPath(), "TraeDocCloudKeeper");
            if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

            // GetFileName keeps only the last path segment of the server-supplied name.
            // FileMode.Create overwrites an earlier copy of the same name.
            _localFilePath = Path.Combine(tempDir, Path.GetFileName(fileName));

            using (var fs = new FileStream(_localFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await response.Content.CopyToAsync(fs);
            }
            
            // This is the baseline for change detection, so the freshly downloaded file is not
            // uploaded back.
            _lastWriteTime = File.GetLastWriteTime(_localFilePath);
        }

        private static async Task<bool> UploadFileAsync()
        {
            try
            {
                byte[] fileBytes;
                using (var fs = new FileStream(_localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Returning true marks the empty save as synced, so it is neither sent nor
                    // retried.
                    if (fs.Length == 0) return true; // 避免空文件上传覆盖
                    fileBytes = new byte[fs.Length];
                    await fs.ReadAsync(fileBytes, 0, fileBytes.Length);
                }

                string uploadUrl = $"{_host}/api/doc_cloud_keeper/docs/agent_upload?doc_id={_docId}&size_bytes={fileBytes.Length}";
                var content = new ByteArrayContent(fileBytes);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);

                var response = await _httpClient.PostAsync(uploadUrl, content);
                response.EnsureSuccessStatusCode();
                Console.WriteLine("Upload successful.");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Upload failed: " + ex.Message);
                MessageBox.Show($"同步失败，修改仍保存在本地：\n{_localFilePath}\n\n{ex.Message}", "文档云管家 - 错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private static void Cleanup()
        {
            try
            {
                if (!string.IsNullOrEmpty(_localFilePath) && File.Exists(_localFilePath))
                {
                    File.Delete(_localFilePath);
                }
            }
            catch { }
        }

        private static void RegisterProtocol()
        {
            try
            {
                string exePath = Process.GetCurrentProcess().MainModule.FileName;
                // An existing key is left as is, including the command path it points to.
                var keyClasses = Registry.ClassesRoot.OpenSubKey("traedoc", true);
                if (keyClasses == null)
                {
                    keyClasses = Registry.ClassesRoot.CreateSubKey("traedoc");
                    keyClasses.SetValue("", "URL:TraeDoc Protocol");
                    keyClasses.SetValue("URL Protocol", "");
                    
                    var keyIcon = keyClasses.CreateSubKey("DefaultIcon");
                    keyIcon.SetValue("", exePath + ",1");

                    var keyShell = keyClasses.CreateSubKey(@"shell\open\command");
                    // "%1" is quoted so the whole URL arrives as args[0].
                    keyShell.SetValue("", $"\"{exePath}\" \"%1\"");
                    
                    MessageBox.Show("注册表协议 (traedoc://) 安装成功！您现在可以在浏览器中点击【在线编辑】了。", "安装成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("协议已注册，无需重复安装。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("注册协议失败，请尝试以管理员身份运行。\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
