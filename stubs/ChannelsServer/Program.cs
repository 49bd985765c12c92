// Stand-in for the product's server, which commands the agents: a plain ASP.NET Core app for
// 127.0.0.1 (--urls). Its content folder is given by --content (default: the current folder).
//   GET  /sse/api/v2/sse     text/event-stream: a CONNECTIONID message with a new id, then each
//                            message POSTed to /standin/send (body = the message JSON); the
//                            request is recorded in requests.log as below
//   GET  /sse/health/ready   200, application/json
//   POST /standin/send       pushes its body to every open stream
//   other GET                the file at that path under the content folder (a folder answers
//                            with its file named index), else 404
//   other POST               200; method, path and query, Authorization and body appended as one
//                            JSON line to requests.log in the content folder
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;

var builder = WebApplication.CreateBuilder(args);
var contentFolder = Path.GetFullPath(builder.Configuration["content"] ?? ".");
var app = builder.Build();
var streams = new ConcurrentDictionary<Guid, Channel<string>>();
var logLock = new object();

void Record(HttpRequest request, string body)
{
    var line = JsonSerializer.Serialize(new
    {
        Method = request.Method,
        Path = request.Path.Value + request.QueryString.Value,
        Authorization = request.Headers.Authorization.ToString(),
        UserAgent = request.Headers.UserAgent.ToString(),
        Body = body
    });
    app.Logger.LogInformation("{Request}", line);
    lock (logLock)
    {
        File.AppendAllText(Path.Combine(contentFolder, "requests.log"), line + Environment.NewLine);
    }
}

app.MapGet("/sse/api/v2/sse", async (HttpContext context) =>
{
    Record(context.Request, "");
    var id = Guid.NewGuid();
    var channel = Channel.CreateUnbounded<string>();
    streams[id] = channel;
    context.Response.ContentType = "text/event-stream";
    context.Response.Headers.CacheControl = "no-cache";
    try
    {
        var connectionMessage = JsonSerializer.Serialize(new { MessageType = 5, ConnectionId = id, Content = id.ToString() });
        await context.Response.WriteAsync($"data: {connectionMessage}\n\n", context.RequestAborted);
        await context.Response.Body.FlushAsync(context.RequestAborted);
        while (true)
        {
            // A comment line every 30 s keeps the agent's read timeout from ending an idle stream.
            using var heartbeat = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            heartbeat.CancelAfter(TimeSpan.FromSeconds(30));
            string message;
            try
            {
                message = await channel.Reader.ReadAsync(heartbeat.Token);
            }
            catch (OperationCanceledException) when (!context.RequestAborted.IsCancellationRequested)
            {
                await context.Response.WriteAsync(":\n", context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                continue;
            }
            var data = string.Join("\n", message.Split('\n').Select(line => "data: " + line.TrimEnd('\r')));
            await context.Response.WriteAsync(data + "\n\n", context.RequestAborted);
            await context.Response.Body.FlushAsync(context.RequestAborted);
        }
    }
    catch (OperationCanceledException)
    {
    }
    finally
    {
        streams.TryRemove(id, out _);
    }
});

app.MapGet("/sse/health/ready", async (HttpContext context) =>
{
    context.Response.ContentType = "application/json";
    await context.Response.WriteAsync("{\"status\":\"Healthy\"}");
});

app.MapPost("/standin/send", async (HttpContext context) =>
{
    var message = await new StreamReader(context.Request.Body).ReadToEndAsync();
    foreach (var stream in streams.Values)
    {
        await stream.Writer.WriteAsync(message);
    }
    return Results.Text($"sent to {streams.Count} stream(s)\n");
});

app.MapFallback("{**path}", async (HttpContext context) =>
{
    var request = context.Request;
    if (HttpMethods.IsGet(request.Method))
    {
        var relative = Uri.UnescapeDataString(request.Path.Value ?? "/").TrimEnd('/').TrimStart('/');
        var file = Path.GetFullPath(Path.Combine(contentFolder, relative));
        if (Directory.Exists(file))
        {
            file = Path.Combine(file, "index");
        }
        if (file.StartsWith(contentFolder) && File.Exists(file))
        {
            await context.Response.SendFileAsync(file);
        }
        else
        {
            context.Response.StatusCode = 404;
        }
        return;
    }

    Record(request, await new StreamReader(request.Body).ReadToEndAsync());
    context.Response.StatusCode = 200;
});

app.Run();
