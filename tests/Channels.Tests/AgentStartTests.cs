using System.IdentityModel.Tokens.Jwt;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;
using Privaro.Channels.Agent.Core.Enums;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.SSE;
using Xunit;

namespace Channels.Tests;

[CollectionDefinition("Agent", DisableParallelization = true)]
public class AgentCollection : ICollectionFixture<StandInServerFixture>
{
}

public sealed class StandInServerFixture : IDisposable
{
    internal readonly StandInServer Server = new StandInServer();
    public void Dispose() => Server.Dispose();
}

[Collection("Agent")]
public class AgentStartTests(StandInServerFixture fixture)
{
    private readonly StandInServer server = fixture.Server;

    [Fact]
    public async Task A1_A2_connects_with_a_signed_bearer_and_takes_its_connection_id()
    {
        // The server is shared across tests, so only requests recorded after this count belong to
        // this test.
        var before = server.Requests.Length;
        using var agent = new AgentHost(server.Url);
        var run = agent.Agent.RunAsync(agent.Agent.Token);

        Assert.True(AgentHost.WaitUntil(() => server.Requests.Skip(before).Any(r => r.Contains("/sse/api/v2/sse"))));
        var request = JsonDocument.Parse(server.Requests.Skip(before).First(r => r.Contains("/sse/api/v2/sse"))).RootElement;
        // Domain and user name are sent lower-cased in the query string.
        Assert.Equal($"/sse/api/v2/sse?domainName={Environment.UserDomainName.ToLower()}&userName={Environment.UserName.ToLower()}", request.GetProperty("Path").GetString());
        Assert.StartsWith("ChannelsAgent/2.2.3", request.GetProperty("UserAgent").GetString());
        var bearer = request.GetProperty("Authorization").GetString();
        Assert.StartsWith("Bearer ", bearer);
        // Substring(7) drops "Bearer ". Only the signature, made with the ASCII bytes of the
        // shared secret, and the claims are checked here.
        var claims = new JwtSecurityTokenHandler().ValidateToken(bearer.Substring(7), new TokenValidationParameters
        {
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(AgentHost.Secret)),
            ValidateIssuer = false,
            ValidateAudience = false
        }, out _);
        Assert.Equal("Tests", claims.FindFirst("company_identifier").Value);
        Assert.Equal(Environment.UserDomainName.ToLower(), claims.FindFirst("domain_name").Value);
        Assert.Equal(Environment.UserName.ToLower(), claims.Identity.Name);
        Assert.StartsWith("2.2.3", claims.FindFirst("version").Value);
        Assert.False(string.IsNullOrEmpty(claims.FindFirst("timezone").Value));

        // The server's first message is a CONNECTIONID; a later one replaces it.
        Assert.True(AgentHost.WaitUntil(() => ConnectionInfo.ConnectionId != Guid.Empty));
        // The content is the bare GUID text, and receiving it replaces the current connection ID.
        var id = Guid.NewGuid();
        server.Send($"{{\"MessageType\":5,\"Content\":\"{id}\"}}");
        Assert.True(AgentHost.WaitUntil(() => ConnectionInfo.ConnectionId == id));

        // Stop must end RunAsync, and the time limit turns a hang into a failure.
        agent.Agent.Stop();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A11_a_shutdown_line_on_the_session_pipe_ends_the_agent()
    {
        using var agent = new AgentHost(server.Url);
        var sessionId = agent.Get<ISessionHelper>().GetActiveSessionId();
        // The test acts as the service end of the pipe. It owns the write-only pipe named from the
        // prefix and the active session ID, and the running agent connects to it as the client.
        using var pipe = new NamedPipeServerStream(Ipc.PIPEPREFIX + sessionId, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        var run = agent.Agent.RunAsync(agent.Agent.Token);
        // A time limit makes a connection that never comes fail the test instead of hanging it.
        await pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        using (var writer = new StreamWriter(pipe) { AutoFlush = true })
        {
            await writer.WriteLineAsync(Ipc.SHUTDOWNMESSAGE);
            await run.WaitAsync(TimeSpan.FromSeconds(10));
        }

        // The shutdown line cancels the agent's own token, and that is what ends RunAsync.
        Assert.True(agent.Agent.Token.IsCancellationRequested);
        Assert.True(agent.Logs.Contains("Received shutdown signal."));
    }

    [Fact]
    public async Task A12_an_unauthorized_answer_is_logged_and_the_client_retries()
    {
        // A separate listener on a free port answers every request with 401.
        var port = AgentHost.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var attempts = 0;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                Interlocked.Increment(ref attempts);
                context.Response.StatusCode = 401;
                context.Response.Close();
            }
        });

        // A short reconnect delay lets three attempts arrive quickly.
        using var agent = new AgentHost($"http://127.0.0.1:{port}", reconnectDelay: 100);
        var run = agent.Agent.RunAsync(agent.Agent.Token);

        // Three attempts prove that a 401 does not stop the client from retrying.
        Assert.True(AgentHost.WaitUntil(() => Volatile.Read(ref attempts) >= 3));
        Assert.True(AgentHost.WaitUntil(() => agent.Logs.Contains("Unauthorized access to SSE server")));
        // A 401 must be logged as unauthorized, never as forbidden.
        Assert.False(agent.Logs.Contains("Forbidden access detected"));

        agent.Agent.Stop();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
