/*
 * Checks the `time` commands against a `StubServer` that serves the timesheet site and the
 * favorites service. Settings come from `Site`, which points both site addresses at the stub and
 * supplies the login and key. The tests check the login, the syncing of favorites into the
 * favorites service and into the mailbox categories, and how `track` totals appointment hours read
 * from a mailbox file.
 */
using System.Text.Json.Nodes;

namespace roustabout.Tests;

public class TimeTests
{
    /// <summary>
    /// The built settings hold both site addresses on the stub server, plus the login fields and
    /// the key the favorites service checks.
    /// </summary>
    static JsonObject Site(StubServer server) => new()
    {
        ["cptime_url"] = server.Url + "/DeltekTC/welcome.msv",
        ["timular_url"] = server.Url + "/timular/",
        ["cptime_user"] = "alice", ["cptime_pass"] = "secret", ["cptime_domain"] = "CORP", ["timualr_key"] = "timular-key",
    };

    [Fact]
    public void DeltekLoginAcceptsTheSiteLoginOnly()
    {
        using var server = new StubServer();
        using var cli = new Cli();
        // Only the address is configured, so the user, password and domain come from stdin.
        cli.Settings(new JsonObject { ["cptime_url"] = server.Url + "/DeltekTC/welcome.msv" });
        Assert.Equal(0, cli.Run("alice\nsecret\nCORP\n", "time", "deltek-login").Code);
        // The second run passes `-f` with a wrong password and must fail.
        Assert.Equal(1, cli.Run("alice\nwrong\nCORP\n", "time", "deltek-login", "-f").Code);
    }

    [Fact]
    public void UpdateTimularAddsEachMissingFavoriteOnce()
    {
        using var server = new StubServer();
        using var cli = new Cli();
        cli.Settings(Site(server));
        var (code, output) = cli.Run("", "time", "update-timular");
        Assert.Equal(0, code);
        Assert.Contains("Adding Favorite: Project Apollo", output);
        Assert.Contains("Adding Favorite: Overhead", output);

        (code, output) = cli.Run("", "time", "update-timular");
        Assert.Equal(0, code);
        Assert.DoesNotContain("Adding Favorite", output);

        var settings = Site(server);
        settings["timualr_key"] = "another-key";
        cli.Settings(settings);
        // A different key makes the command exit with 1.
        Assert.Equal(1, cli.Run("", "time", "update-timular").Code);
    }

    [Fact]
    public void UpdateOutlookAddsEachFavoriteAsACategoryOnce()
    {
        using var server = new StubServer();
        using var cli = new Cli();
        cli.Settings(Site(server));
        // The mailbox already holds the `Overhead` category, so only `Project Apollo` is missing.
        File.WriteAllText(Path.Combine(cli.Home, ".roustabout", "mailbox.json"), """{ "Categories": [ { "Name": "Deltek: Overhead", "Color": 3 } ] }""");

        Assert.Equal(0, cli.Run("", "time", "update-outlook").Code);
        Assert.Equal(0, cli.Run("", "time", "update-outlook").Code);

        var names = cli.Read("../home/.roustabout/mailbox.json")["Categories"].AsArray().Select(c => (string)c["Name"]);
        // Two runs still leave one category each: the existing one first and the new one after it,
        // with no duplicates.
        Assert.Equal(new[] { "Deltek: Overhead", "Deltek: Project Apollo" }, names);
    }

    [Fact]
    public void TrackSumsHoursPerCategoryForEachDayOfTheRange()
    {
        using var cli = new Cli();
        var today = DateTime.Today;
        // Builds an appointment starting `daysBack` days before today at `hour` o'clock, lasting
        // `hours` hours, with the given categories.
        JsonNode At(int daysBack, int hour, double hours, bool cancelled, params string[] categories) => new JsonObject
        {
            ["StartTime"] = today.AddDays(-daysBack).AddHours(hour), ["EndTime"] = today.AddDays(-daysBack).AddHours(hour + hours),
            ["IsCancelled"] = cancelled, ["Categories"] = new JsonArray(categories.Select(c => (JsonNode)c).ToArray()),
        };
        cli.Env["EXCHANGE_MAILBOX"] = Path.Combine(cli.Dir, "mailbox.json");
        // Today's `Apollo` total is 1.5 + 1 = 2.5, because the cancelled two hours are excluded;
        // `Overhead` has 0.5 hours yesterday, 2 hours seven days ago and 3 hours forty days ago.
        File.WriteAllText(cli.Env["EXCHANGE_MAILBOX"], new JsonObject { ["Appointments"] = new JsonArray(
            At(0, 9, 1.5, false, "Apollo", "Holiday"), At(0, 11, 1, false, "Apollo"), At(0, 13, 2, true, "Apollo"),
            At(1, 9, 0.5, false, "Overhead"), At(7, 9, 2, false, "Overhead"), At(40, 9, 3, false, "Overhead")) }.ToJsonString());
        // The day header uses the short date format of the current culture, matching what the tool
        // prints.
        string Day(int daysBack) => "Day: " + today.AddDays(-daysBack).ToShortDateString() + "\n";

        // With no options, only today is reported.
        var output = cli.Run("", "time", "track").Out;
        Assert.Contains(Day(0) + "Apollo = 2.5\n", output);
        Assert.DoesNotContain(Day(1), output);

        output = cli.Run("", "time", "track", "-s", today.AddDays(-1).ToString("yyyy-MM-dd"), "-e", "today").Out;
        // A range prints its days oldest first, with a line of 64 dashes between days.
        Assert.Contains(Day(1) + "Overhead = 0.5\n" + "-".PadLeft(64, '-') + "\n" + Day(0) + "Apollo = 2.5\n", output);
        Assert.DoesNotContain(Day(7), output);

        // `-o 7` reports the single day seven days back.
        output = cli.Run("", "time", "track", "-o", "7").Out;
        Assert.Contains(Day(7) + "Overhead = 2\n", output);
        Assert.DoesNotContain(Day(0), output);

        // `-w -o 1` covers a week that includes seven days back but not today.
        output = cli.Run("", "time", "track", "-w", "-o", "1").Out;
        Assert.Contains(Day(7) + "Overhead = 2\n", output);
        Assert.DoesNotContain(Day(0), output);

        // `-p -w` includes today but not forty days back.
        output = cli.Run("", "time", "track", "-p", "-w").Out;
        Assert.Contains(Day(0), output);
        Assert.DoesNotContain(Day(40), output);
    }
}
