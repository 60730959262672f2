// Stand-in for the 文档云管家 document server (doc_cloud_keeper API) behind DocHelper's host=.
// Usage: DocServer <port> <folder> <token>; keeps each document as <folder>/<id>/<file name>.
using System.Net;

string port = args[0], folder = args[1], token = args[2];
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"DocServer listening on http://127.0.0.1:{port}/");
while (true)
{
    var context = listener.GetContext();
    var (status, body) = Handle(context.Request, context.Response);
    context.Response.StatusCode = status;
    if (body != null) context.Response.OutputStream.Write(body);
    context.Response.Close();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery} {status}");
}

(int, byte[]?) Handle(HttpListenerRequest request, HttpListenerResponse response)
{
    if (request.Headers["Authorization"] != $"Bearer {token}") return (401, null);
    string? id = request.QueryString["id"] ?? request.QueryString["doc_id"];
    string dir = Path.Combine(folder, id ?? "");
    string? file = id != null && Directory.Exists(dir) ? Directory.GetFiles(dir).FirstOrDefault() : null;
    if (file == null) return (404, null);
    switch (request.HttpMethod + " " + request.Url!.AbsolutePath)
    {
        case "GET /api/doc_cloud_keeper/docs/download":
            response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(Path.GetFileName(file)));
            return (200, File.ReadAllBytes(file));
        case "POST /api/doc_cloud_keeper/docs/agent_upload":
            var received = new MemoryStream();
            request.InputStream.CopyTo(received);
            if (received.Length.ToString() != request.QueryString["size_bytes"]) return (400, null);
            File.WriteAllBytes(file, received.ToArray());
            return (200, null);
        default:
            return (404, null);
    }
}
