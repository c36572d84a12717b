/*
 * Stands a local HTTP server in for the BI service by pointing ClientMessageLogger.BIServiceURL at
 * it, and collects each posted JSON body. Posts arrive on server threads, so bodies pass through a
 * BlockingCollection. NextPost waits up to 20 seconds for each one.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using MTGALauncher;
using Newtonsoft.Json.Linq;
using Xunit;

public class BIManagerTests : IDisposable
{
    readonly BlockingCollection<JObject> posted = new BlockingCollection<JObject>();
    readonly LocalServer server;

    public BIManagerTests()
    {
        server = new LocalServer(context =>
        {
            // These asserts run on a server thread, where LocalServer swallows exceptions. A
            // failing one therefore shows up as a missing post and a NextPost timeout.
            Assert.Equal("POST", context.Request.HttpMethod);
            Assert.Equal("application/json", context.Request.ContentType);
            using StreamReader reader = new StreamReader(context.Request.InputStream);
            posted.Add(JObject.Parse(reader.ReadToEnd()));
        });
        ClientMessageLogger.BIServiceURL = server.Url;
    }

    public void Dispose() => server.Dispose();

    JObject NextPost()
    {
        Assert.True(posted.TryTake(out JObject body, TimeSpan.FromSeconds(20)));
        return body;
    }

    [Fact]
    public void LaunchMessageCarriesVersionsAndSession()
    {
        mtgaGlobal.clientVersion = new Version("1.2.3.4");
        mtgaGlobal.launcherVersion = new Version("5.6");
        // UpgradeType.NPE is expected to choose the NPEInstallData message type.
        mtgaGlobal.UpgradeType = UpgradeType.NPE;

        BIManager.SendLaunchGameBI();

        JObject body = NextPost();
        // The level sent is "Info", the third LogLevel member, not "INFO".
        Assert.Equal("Info", (string)body["Level"]);
        Assert.Equal("NPEInstallData", (string)body["Type"]);
        JObject message = (JObject)body["Message"];
        Assert.Equal("5.6", (string)message["LauVer"]);
        Assert.Equal("1.2.3.4", (string)message["Ver"]);
        Assert.Equal(BIManager.SessionID, (string)message["sessID"]);
        Assert.NotNull(message["LaunchMTGA"]);
    }

    [Fact]
    public void StagedMessagesAreSentOnceInTheNextSession()
    {
        ClientMessageLogger.StageMessage(new JObject { { "n", "1" } });
        ClientMessageLogger.StageMessage(new JObject { { "n", "2" } });

        BIManager.SendStagedMessages();

        string[] sent = { (string)NextPost()["Message"]["n"], (string)NextPost()["Message"]["n"] };
        // The two staged messages may be posted in either order, so they are sorted before
        // comparing.
        Assert.Equal(new[] { "1", "2" }, sent.OrderBy(n => n));
        // Sending consumes the staged file, so a second retrieval finds nothing and returns null.
        Assert.Null(ClientMessageLogger.RetrieveStagedMessages());
    }
}
