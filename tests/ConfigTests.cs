/*
 * Checks how Config.Load maps the remote JSON onto Config and falls back to defaults, how Url and
 * JoinUri are built from Site, ServerIp and ServerHttpPort, how ServerStatus.Fetch reads a status
 * answer, and how Sys.VersionLess orders version strings. Each test hands its JSON to Site.Reset
 * before calling the code under test.
 */
using System.Linq;
using MelnoLor;
using Xunit;

// The rules the jobs rest on: the remote config, the server status and version comparison.
public class ConfigTests
{
    [Fact]
    public void LoadAppliesEveryKeyOfTheRemoteFile()
    {
        // Every key gets a value that differs from the default, so a single missed mapping fails
        // the test. The string http_port "8111" must come back as the number 8111, and the number
        // pure.latest 1.5 must come back as the string "1.5".
        Site.Reset(@"{""site"":""https://a.example"",""discord_invite"":""https://a.example/d"",
            ""server"":{""name"":""S"",""ip"":""127.0.0.9"",""http_port"":""8111""},
            ""csp"":{""min_build"":1,""latest_build"":2,""latest_name"":""0.9"",""url"":""https://a.example/csp""},
            ""pure"":{""latest"":1.5,""url"":""https://a.example/pure""},
            ""track"":{""id"":""t"",""name"":""T"",""url"":""https://a.example/t""},
            ""content_manager"":{""zip"":""https://a.example/cm.zip""},
            ""checker"":{""version"":""3.0"",""url"":""https://a.example/c""},
            ""filter"":{""version"":""2.0""},
            ""launcher"":{""discord_app_id"":""42"",""version"":""3.1"",""download"":""https://a.example/l"",""car_base"":""https://a.example/cars""}}");
        var c = Config.Load();
        Assert.True(c.LoadedFromWeb);
        Assert.Equal(new object[] { "https://a.example", "https://a.example/d", "S", "127.0.0.9", 8111, 1, 2, "0.9", "https://a.example/csp", "1.5", "https://a.example/pure",
                "t", "T", "https://a.example/t", "https://a.example/cm.zip", "3.0", "https://a.example/c", "2.0", "42", "3.1", "https://a.example/l", "https://a.example/cars" },
            new object[] { c.Site, c.DiscordInvite, c.ServerName, c.ServerIp, c.ServerHttpPort, c.CspMinBuild, c.CspLatestBuild, c.CspLatestName, c.CspUrl, c.PureLatest, c.PureUrl,
                c.TrackId, c.TrackName, c.TrackUrl, c.CmZip, c.LatestCheckerVersion, c.CheckerDownload, c.FilterVersion, c.DiscordAppId, c.LauncherVersion, c.LauncherDownload, c.CarBase });
        // StatusUrl is not read from the file. It is built from site plus /api/server.
        Assert.Equal("https://a.example/api/server", c.StatusUrl);
    }

    [Fact]
    public void MissingBlankOrUnconvertibleKeysKeepTheDefaults()
    {
        // A fresh Config holds the defaults that every bad key below must leave in place.
        var d = new Config();
        // Each key is bad in a different way: a blank site, a null name, a non-numeric port, a
        // build number beyond int range, and track as a string instead of an object. The text
        // itself still parses, so LoadedFromWeb stays true.
        Site.Reset(@"{""site"":""  "",""server"":{""name"":null,""http_port"":""x""},""csp"":{""min_build"":99999999999},""track"":""flat""}");
        var c = Config.Load();
        Assert.True(c.LoadedFromWeb);
        Assert.Equal(new object[] { d.Site, d.ServerName, d.ServerHttpPort, d.CspMinBuild, d.TrackId, d.ServerIp },
            new object[] { c.Site, c.ServerName, c.ServerHttpPort, c.CspMinBuild, c.TrackId, c.ServerIp });

        // A JSON array or unparsable text counts as a failed load, not as an empty config.
        Site.Reset("[1,2]");
        Assert.False(Config.Load().LoadedFromWeb);
        Site.Reset("not json");
        Assert.False(Config.Load().LoadedFromWeb);
        Site.Reset();
        // Load(true) with no answer still yields the defaults. Its request carries v=2.1.13 and a
        // t= parameter, as the Asked check shows.
        c = Config.Load(true);
        Assert.False(c.LoadedFromWeb);
        Assert.Equal(d.CmZip, c.CmZip);
        Assert.Contains(Site.Asked, a => a.StartsWith("/setup/checker.json?v=2.1.13&t="));
    }

    [Fact]
    public void UrlAndJoinUri()
    {
        // The trailing slash on Site must not double up when a path is joined to it.
        var c = new Config { Site = "https://x.example/", ServerIp = "127.0.0.5", ServerHttpPort = 8123 };
        Assert.Equal("https://x.example/join", c.Url("/join"));
        // A null path yields Site itself, and an absolute URL passes through unchanged.
        Assert.Equal("https://x.example/", c.Url(null));
        Assert.Equal("http://other/a", c.Url("http://other/a"));
        // JoinUri puts ServerIp and ServerHttpPort into the acmanager join link.
        Assert.Equal("acmanager://race/online/join?ip=127.0.0.5&httpPort=8123", c.JoinUri);
    }

    [Fact]
    public void ServerStatusFetchParsesTheAnswer()
    {
        Site.Reset();
        var url = "https://www.drivers-club.example/api/server";
        // players arrives as the string "2" and still counts. The third driver is a bare number
        // and is dropped, while driver B, who has no car, gets an empty car.
        Site.Routes["/api/server"] = @"{""online"":true,""players"":""2"",""playerSlots"":8,""drivers"":[{""name"":""A"",""car"":""c1""},{""name"":""B""},3]}";
        var s = ServerStatus.Fetch(url);
        Assert.True(s.Known && s.Online);
        Assert.Equal(2, s.Players); Assert.Equal(8, s.Slots);
        Assert.Equal(new[] { "A|c1", "B|" }, s.Drivers.Select(d => d.Name + "|" + d.Car));

        // online given as the string "true" is not taken as true, and a missing players value
        // reads as -1.
        Site.Routes["/api/server"] = @"{""online"":""true""}";
        s = ServerStatus.Fetch(url);
        Assert.True(s.Known); Assert.False(s.Online); Assert.Equal(-1, s.Players);

        // An unreadable players value leaves Drivers empty even though a driver was sent.
        Site.Routes["/api/server"] = @"{""online"":true,""players"":""many"",""drivers"":[{""name"":""A""}]}";
        s = ServerStatus.Fetch(url);
        Assert.True(s.Known && s.Online); Assert.Empty(s.Drivers);

        // Known tells a readable answer from none: both an array body and no route give Known
        // false.
        Site.Routes["/api/server"] = "[]";
        Assert.False(ServerStatus.Fetch(url).Known);
        Site.Reset();
        Assert.False(ServerStatus.Fetch(url).Known);
    }

    [Fact]
    public void VersionLess()
    {
        Assert.True(Sys.VersionLess("2.1.13", "2.1.14"));
        Assert.False(Sys.VersionLess("2.1.13", "2.1.13"));
        // The -preview634 suffix does not stop 0.3.0 from ranking below 0.3.1, and v3 still ranks
        // below 3.58.
        Assert.True(Sys.VersionLess("0.3.0-preview634", "0.3.1"));
        Assert.True(Sys.VersionLess("v3", "3.58"));
        // Parts compare as numbers, so 3.10 is above 3.9. Text that is not a version, or a part
        // too large to parse, never counts as less.
        Assert.False(Sys.VersionLess("3.10", "3.9"));
        Assert.False(Sys.VersionLess("none", "1.0"));
        Assert.False(Sys.VersionLess("99999999999", "1.0"));
    }
}
