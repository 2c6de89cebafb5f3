/*
 * Runs HttpServer and the wrapping HttpClient together on a loopback port and sends one request
 * per HTTP method. Each handler echoes what it got, so the test can check routing, request bodies,
 * content types and the CORS headers the server adds. Two handlers throw: PATCH throws before
 * writing, which must surface as a 500. GET on /fails-late throws after writing and closing, and
 * it must still deliver its body and leave the server serving the next request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Common.Net.Http;
using HttpClient = Common.Net.Http.HttpClient;

namespace Common.Tests.Net;

public class HttpTests
{
    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped at once so the HTTP server
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void Answer(HttpListenerContext context, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The response is not closed here; the test expects the server to finish it after the
        // handler returns.
        context.Response.OutputStream.Write(bytes);
    }

    [Fact]
    public async Task EachMethodReachesItsEventWithItsBody()
    {
        var prefix = $"http://127.0.0.1:{FreePort()}/";
        using var server = new HttpServer { Prefixes = [prefix] };
        server.Get += (_, c, data) =>
        {
            Answer(c, "get:" + c.Request.Url!.AbsolutePath);
            if (c.Request.Url.AbsolutePath == "/fails-late")
            {
                c.Response.Close();
                throw new InvalidOperationException("handler failed after writing");
            }
        };
        server.Post += (_, c, data) => Answer(c, "post:" + c.Request.ContentType + ":" + data);
        server.Put += (_, c, data) => Answer(c, "put:" + data);
        server.Delete += (_, c, data) => Answer(c, "delete:" + data);
        server.Head += (_, c, data) => c.Response.StatusCode = 204;
        server.Options += (_, c, data) => Answer(c, "options");
        server.Patch += (_, c, data) => throw new InvalidOperationException("handler failed");
        server.StartAndAccept();
        using var client = new HttpClient { BaseAddress = new Uri(prefix) };

        using var get = await client.GetAsync("items");
        Assert.Equal("get:/items", await get.Content.ReadAsStringAsync());
        Assert.Equal("*", get.Headers.GetValues("Access-Control-Allow-Origin").Single());
        using var post = await client.PostAsJsonAsync("items", new { Id = 1 });
        // The anonymous object is serialised as {"Id":1} with a UTF-8 JSON content type.
        Assert.Equal("post:application/json; charset=utf-8:{\"Id\":1}", await post.Content.ReadAsStringAsync());
        using var put = await client.PutAsFormAsync("items", new { Name = "a b", Age = (int?)null });
        // Form encoding turns the space into + and the null Age into an empty value.
        Assert.Equal("put:Name=a+b&Age=", await put.Content.ReadAsStringAsync());
        using var delete = await client.DeleteAsTextAsync("items", 42);
        Assert.Equal("delete:42", await delete.Content.ReadAsStringAsync());
        using var head = await client.HeadAsync("items");
        Assert.Equal(HttpStatusCode.NoContent, head.StatusCode);
        using var options = await client.Client!.SendAsync(new HttpRequestMessage(HttpMethod.Options, "items"));
        Assert.Equal("options", await options.Content.ReadAsStringAsync());
        Assert.Contains("PATCH", options.Headers.GetValues("Access-Control-Allow-Methods").Single());
        using var failed = await client.Client.PatchAsync("items", new StringContent("x"));
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        using var late = await client.GetAsync("fails-late");
        Assert.Equal("get:/fails-late", await late.Content.ReadAsStringAsync());
        using var after = await client.GetAsync("after");
        Assert.Equal("get:/after", await after.Content.ReadAsStringAsync());
        server.Stop();
        Assert.False(server.IsRunning);
    }
}
