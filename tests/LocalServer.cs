/*
 * Runs a real HTTP listener on a free loopback port that records each request and answers with
 * whatever status and body the test's callback returns. The constructor starts a background loop
 * that serves requests one at a time until the listener is closed by Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace KidsTime.Tests;

/// <summary>A real HTTP listener on this machine that answers the agent with what the test says.</summary>
sealed class LocalServer : IDisposable
{
    readonly HttpListener listener = new();

    /// <summary>
    /// The callback receives the request path and body and returns the status and reply object.
    /// </summary>
    public LocalServer(Func<string, string, (int Status, object? Body)> answer)
    {
        // Binding to port 0 makes the OS choose a free port, which is read and then released for
        // HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        // HttpListener prefixes must end with a slash.
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // Path, Authorization header and body are kept so that tests can check what the
                // agent sent.
                Requests.Add((context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], body));
                var (status, reply) = answer(context.Request.Url.AbsolutePath, body);
                // A byte[] reply is sent as is; any other object is serialized as camelCase JSON
                // using the web defaults.
                var bytes = reply as byte[] ?? Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }
    public List<(string Path, string? Authorization, string Body)> Requests { get; } = [];

    /// <summary>
    /// Closing the listener ends the IsListening loop.
    /// </summary>
    public void Dispose() => listener.Close();
}
