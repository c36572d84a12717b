/*
 * Binds an HttpListener to a free loopback port and accepts requests on a background thread. Each
 * request goes to the handler on the thread pool, and the response is closed afterwards. A handler
 * that returns without writing sends an empty body with whatever status it set. Disposing closes
 * the listener, which makes GetContext throw and ends the accept loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// An HttpListener on 127.0.0.1 that hands each request to the test's handler on its own thread.
/// </summary>
sealed class LocalServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();

    public string Url { get; }

    public LocalServer(Action<HttpListenerContext> handle)
    {
        Url = "http://127.0.0.1:" + FreePort() + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Any exception from the handler is swallowed, and in that case this line does
                    // not close the response.
                    try { handle(context); context.Response.Close(); }
                    catch { }
                });
            }
        }) { IsBackground = true }.Start();
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port. It is released at once, so callers get a port
        // with nothing listening on it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static void WaitUntil(Func<bool> done)
    {
        // Polls every 10 ms and throws TimeoutException once 20 seconds have passed.
        DateTime giveUpAt = DateTime.Now.AddSeconds(20);
        while (!done())
        {
            if (DateTime.Now > giveUpAt) throw new TimeoutException();
            Thread.Sleep(10);
        }
    }

    public void Dispose() => listener.Close();
}
