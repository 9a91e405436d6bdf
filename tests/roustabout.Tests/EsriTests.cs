/*
 * Tests that scrape the stub's ArcGIS Parks service into model.json, generate compilable classes
 * from it and sign in through the stub's OAuth routes.
 */
using System.Text.Json.Nodes;

namespace roustabout.Tests;

public class EsriTests
{
    [Fact]
    public void FromEsriScrapesLayersIntoOneContext()
    {
        using var server = new StubServer();
        using var cli = new Cli();
        var url = server.Url + "/arcgis/rest/services/Parks/MapServer";
        cli.Run("", "model", "init");
        // The first scrape takes the context name parks from standard input; the second gives it
        // with -n.
        Assert.Equal(0, cli.Run("parks\n", "model", "from-esri", url).Code);
        // Scraped again the context is updated, with no object twice.
        Assert.Equal(0, cli.Run("", "model", "from-esri", url, "-n", "parks").Code);

        var context = cli.Read("model.json")["Contexts"].AsArray().Single();
        Assert.Equal("parks", (string)context["ContextName"]);
        Assert.Equal("ESRI", (string)context["ContextType"]);
        Assert.Equal(url, (string)context["Attributes"]["ServiceUrl"]);
        Assert.Equal(new[] { "parks", "trails" }, context["Objects"].AsArray().Select(o => (string)o["Name"]));
        var props = context["Objects"][0]["Properties"].AsArray();
        // Each entry is Name:Type:PK:Domain, so Kind is an Int with domain ParkKind and only
        // OBJECTID is the key.
        Assert.Equal(new[] { "OBJECTID:Int:true:", "ParkName:String:false:", "Acres:Double:false:", "Kind:Int:false:ParkKind", "Opened:Date:false:", "OpensAt:String:false:", "Shape:Geo:false:" },
            props.Select(p => $"{p["PropertyName"]}:{p["PropertyType"]}:{p["PK"]}:{p["Attributes"]["Domain"]}"));

        // A scrape of a service the stub answers with 404 must fail and leave model.json byte for
        // byte as it was.
        var before = File.ReadAllText(Path.Combine(cli.Work, "model.json"));
        Assert.NotEqual(0, cli.Run("", "model", "from-esri", server.Url + "/arcgis/rest/services/Missing/MapServer", "-n", "missing").Code);
        Assert.Equal(before, File.ReadAllText(Path.Combine(cli.Work, "model.json")));
    }

    [Fact]
    public void CodeGenOnAScrapedModelWritesValidClasses()
    {
        using var server = new StubServer();
        using var cli = new Cli();
        cli.Run("", "model", "init");
        cli.Run("", "model", "from-esri", server.Url + "/arcgis/rest/services/Parks/MapServer", "-n", "parks");

        Assert.Equal(0, cli.Run("", "code", "gen", "objects").Code);

        var trails = File.ReadAllText(Path.Combine(cli.Work, "parks", "trails.cs"));
        Assert.Contains("public double Length", trails);
        Assert.Contains("public System.Guid TrailId", trails);
        // CompileErrors from LocalJobTests compiles the generated folder; no errors are allowed.
        Assert.Empty(LocalJobTests.CompileErrors(Path.Combine(cli.Work, "parks")));
    }

    [Fact]
    public void AgolLoginPrintsTheTokenTheSignInIssued()
    {
        using var server = new StubServer();
        using var cli = new Cli();
        // The stub's catch-all routes answer any path ending in authorize or token, so the sign-in
        // runs against it.
        cli.Settings(new JsonObject { ["oauth_url"] = server.Url });
        var (code, output) = cli.Run("", "esri", "agol-login");
        Assert.Equal(0, code);
        Assert.Contains($"explorer: {server.Url}/sharing/rest/oauth2/authorize?client_id=YOUR_CLIENT_ID&response_type=code&redirect_uri=http%3A%2F%2Flocalhost%3A20192%2F", output);
        // The stub issues tokens as at- followed by a Guid in N format, 32 hex digits.
        Assert.Matches(@"Access Token = at-[0-9a-f]{32}\n", output);
    }
}
