/*
 * Exercises MdnWebRequest against a local server. A GET for a known path must give the body text,
 * status 200 and a custom header with no error flags. An unknown path must be an HTTP error with
 * 404, and a port with no listener must be a network error.
 */
using Wizards.MDN;
using Xunit;

public class MdnWebRequestTests
{
    static MdnWebRequest Fetch(string url)
    {
        MdnWebRequest request = MdnWebRequest.Get(url);
        // Send returns a handle whose isDone is polled, so the result fields are read only after
        // the request has finished.
        WaitForRequestDone wait = request.Send();
        LocalServer.WaitUntil(() => wait.isDone);
        return request;
    }

    [Fact]
    public void GetReadsTheBodyStatusAndHeadersOrTheHttpError()
    {
        using LocalServer server = new LocalServer(context =>
        {
            if (context.Request.Url.AbsolutePath != "/hash.mtga")
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.AddHeader("X-Test", "yes");
            // The body contains a newline, which checks that responseText returns it unchanged.
            byte[] body = System.Text.Encoding.UTF8.GetBytes("abc\ndef");
            context.Response.OutputStream.Write(body, 0, body.Length);
        });

        MdnWebRequest found = Fetch(server.Url + "hash.mtga");
        Assert.Equal("abc\ndef", found.responseText);
        Assert.Equal(200, found.responseCode);
        Assert.Equal("yes", found.GetResponseHeader("X-Test"));
        Assert.False(found.isHttpError || found.isNetworkError);

        MdnWebRequest missing = Fetch(server.Url + "other.mtga");
        Assert.True(missing.isHttpError);
        Assert.Equal(404, missing.responseCode);
    }

    [Fact]
    public void AClosedPortIsANetworkError()
    {
        // FreePort has already released its port, so nothing answers there.
        MdnWebRequest request = Fetch("http://127.0.0.1:" + LocalServer.FreePort() + "/");

        Assert.True(request.isNetworkError);
    }
}
