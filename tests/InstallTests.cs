/*
 * Checks that InstallTracker.FireFirstRunAsync posts the install to the backend named by
 * TALROVAN_API_URL, posts again after the server fails, and stops once a post succeeds. A local
 * HttpListener answers the first post with 500 and later ones with 200, and records each request's
 * method, path and body. The test counts those records after three calls.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TalroVan.Tests;

public class InstallTests
{
    [Fact]
    public async Task The_install_is_posted_until_the_server_takes_it_and_then_never_again()
    {
        Stub.Reset();
        // A local listener stands in for the backend here, so the posts can be counted.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // The first post gets 500 and every later one gets 200. The three calls below should
        // therefore make exactly two posts: one refused, one accepted, then none.
        var statuses = new Queue<int>(new[] { 500, 200 });
        var bodies = new List<string>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                bodies.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + new StreamReader(ctx.Request.InputStream).ReadToEnd());
                ctx.Response.StatusCode = statuses.Count > 0 ? statuses.Dequeue() : 200;
                ctx.Response.Close();
            }
        });

        // The previous value is kept and put back in finally, so later tests reach their usual
        // backend even if a call throws.
        string? saved = Environment.GetEnvironmentVariable("TALROVAN_API_URL");
        Environment.SetEnvironmentVariable("TALROVAN_API_URL", $"http://localhost:{port}");
        try
        {
            await InstallTracker.FireFirstRunAsync();
            // After the 500 no installed marker exists yet, which is why the next call posts
            // again.
            Assert.False(File.Exists(Path.Combine(Stub.ConfigDir, "installed")));
            await InstallTracker.FireFirstRunAsync();
            await InstallTracker.FireFirstRunAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("TALROVAN_API_URL", saved);
        }

        Assert.Equal(2, bodies.Count);
        Assert.All(bodies, b => Assert.StartsWith("POST /api/web/install {\"installId\":", b));
    }
}
