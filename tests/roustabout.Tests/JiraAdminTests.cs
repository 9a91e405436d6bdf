/*
 * Tests of the jira login verbs and the admin verbs against the stub's sample Jira data. Each test
 * starts its own StubServer and Cli, so changes to issues never leak between tests. WithRepo adds
 * alice's stored login and a git history whose subjects name issue keys, which is what several
 * verbs join against Jira.
 */
using System.Text.Json.Nodes;

namespace roustabout.Tests;

public class JiraAdminTests
{
    // The sample data's first sprint, an active one with a target, has no issues: the admin verbs
    // go on to the sprints after it.

    /// <summary>
    /// A repository whose commit subjects name the sample issues: alice on RB-1 twice and RB-3,
    /// bob on RB-2 and RB-4, and one commit that names no key.
    /// </summary>
    static Cli WithRepo(StubServer server)
    {
        // The Cli is returned undisposed; the caller's using statement deletes its folder.
        var cli = new Cli();
        cli.Settings(server.JiraLogin());
        // c sets the author per commit while the committer stays the dev identity from Cli; the
        // commits are empty and carry only their subjects.
        cli.Sh("""
            git init -q -b master
            c() { GIT_AUTHOR_NAME=$1 git commit -q --allow-empty -m "$2"; }
            c alice "RB-1 set up the build"; c bob "RB-2 log in"; c alice "RB-1 fix the build"
            c bob "tidy up, no key"; c alice "RB-3 changelog"; c bob "RB-4 docs"
            """);
        return cli;
    }

    [Fact]
    public void JiraLoginKeepsAGoodLoginAndClearsABadOne()
    {
        using var server = new StubServer();
        using var cli = new Cli();
        // Standard input answers the user, password and url prompts; a wrong password draws the
        // stub's 401 and must leave jira_user empty.
        var (code, output) = cli.Run($"alice\nwrong\n{server.Url}\n", "jira", "login");
        Assert.Equal(1, code);
        Assert.Contains("Rerun command to try again", output);
        Assert.Contains("401", output);
        Assert.Equal("", (string)cli.Read("../home/.roustabout/settings.json")["jira_user"]);

        output = cli.Run($"alice\nalice-token\n{server.Url}\n", "jira", "login").Out;
        Assert.Contains("Successfully logged in to JIRA", output);
        var settings = cli.Read("../home/.roustabout/settings.json");
        Assert.Equal(new[] { "alice", "alice-token", server.Url }, new[] { "jira_user", "jira_pass", "jira_url" }.Select(k => (string)settings[k]));
        // Stored values are not asked for again.
        Assert.Contains("Successfully logged in to JIRA", cli.Run("", "jira", "login").Out);

        // A stored jira_token must be blanked by new-login -f.
        settings["jira_token"] = "old";
        cli.Settings(settings.AsObject());
        Assert.Equal(0, cli.Run("", "jira", "new-login", "-f").Code);
        Assert.Equal("", (string)cli.Read("../home/.roustabout/settings.json")["jira_token"]);
    }

    [Fact]
    public void ReleasedIssuesWritesEachIssueOnceAndRefusesShellNames()
    {
        using var server = new StubServer();
        using var cli = WithRepo(server);
        cli.Sh("git checkout -q -b release/1.0");

        // The slash in the branch becomes an underscore in the file name release_1.0-cl.txt.
        Assert.Equal(0, cli.Run("", "admin", "released-issues", "release/1.0").Code);

        var lines = File.ReadAllLines(Path.Combine(cli.Work, "release_1.0-cl.txt"));
        Assert.Equal("Changelog release/1.0", lines[0]);
        // Newest commit first, the keys are RB-4, RB-3, none, RB-1, RB-2, RB-1; keeping first
        // sightings gives RB-4, RB-3, RB-1, RB-2, with RB-1 once.
        Assert.Equal(new[] { "RB-4", "RB-3", "RB-1", "RB-2" }, lines.Skip(2).Select(l => l.Split(':')[0].Trim(' ', '\t', '-')));
        Assert.Contains("\t - RB-3:           To Do : Write the changelog", lines);

        // The shell name must be refused before any shell runs it, which the missing file x
        // proves.
        var (code, output) = cli.Run("", "admin", "released-issues", "master;touch x");
        Assert.Equal(1, code);
        Assert.Contains("Invalid branch name", output);
        Assert.False(File.Exists(Path.Combine(cli.Work, "x")));
    }

    [Fact]
    public void SetTargetsLabelsTheActiveSprintOnce()
    {
        using var server = new StubServer();
        using var cli = WithRepo(server);
        var output = cli.Run("RB\n", "admin", "set-targets").Out;
        Assert.Contains("Adding Label pr-develop to RB-4", output);
        Assert.DoesNotContain("to RB-3", output);
        Assert.DoesNotContain("to RB-1", output);
        Assert.Contains("pr-develop", server.Issue("RB-4")["labels"].AsArray().Select(l => (string)l));

        // A second run, given no input, adds nothing, and RB-4 keeps a single label.
        Assert.DoesNotContain("Adding Label", cli.Run("", "admin", "set-targets").Out);
        Assert.Single(server.Issue("RB-4")["labels"].AsArray());
    }

    [Fact]
    public void SetHoursToPointsSetsTheEstimateAndReportsIssuesWithoutPoints()
    {
        // Sprint 2 gets RB-7 to RB-30, more issues than a search gives by default.
        using var server = new StubServer(data =>
        {
            for (var n = 7; n <= 30; n++)
            {
                data["jira"]["issues"].AsArray().Add(new JsonObject { ["key"] = $"RB-{n}", ["project"] = "RB", ["summary"] = "More", ["status"] = "To Do", ["points"] = 1, ["sprints"] = new JsonArray(11) });
            }
        });
        using var cli = WithRepo(server);
        var (code, output) = cli.Run("RB\n", "admin", "set-hours-to-points");
        Assert.Equal(0, code);
        // RB-3 has 2 points, so its remaining estimate becomes 2h and a 1m worklog is logged; RB-4
        // has no points and gets no worklog.
        Assert.Contains("Adding Hours to 2 for RB-3", output);
        Assert.Contains("Unable to update hours estimate for RB-4", output);
        var issue = server.Issue("RB-3");
        Assert.Equal("2h", (string)issue["timetracking"]["remainingEstimate"]);
        Assert.Equal("1m", (string)issue["worklog"]["worklogs"][0]["timeSpent"]);
        Assert.Empty(server.Issue("RB-4")["worklog"]["worklogs"].AsArray());
        // RB-30, the last added issue with 1 point, shows that the added issues are reached too.
        Assert.Equal("1h", (string)server.Issue("RB-30")["timetracking"]["remainingEstimate"]);
    }

    [Fact]
    public void SprintPointsAndCommitsAveragePerDeveloper()
    {
        using var server = new StubServer();
        using var cli = WithRepo(server);
        // Sprint 1: RB-1 (3 points, alice), RB-2 (5, bob); sprint 2: RB-3 (2, alice), RB-4 (none, bob).
        var (code, output) = cli.Run("RB\n", "admin", "sprint-points");
        Assert.Equal(0, code);
        // alice has 3 and 2 points over two sprints, (3 + 2) / 2 = 2.5; bob has 5 and none, 5 / 2
        // = 2.5.
        Assert.Contains(" - " + "alice".PadLeft(30) + " :  2.5 Per Sprint", output);
        Assert.Contains(" - " + "bob".PadLeft(30) + " :  2.5 Per Sprint", output);

        (code, output) = cli.Run("", "admin", "sprint-commits");
        Assert.Equal(0, code);
        // alice names issues in three commits over two sprints, 1.5; bob names two, 1, so his
        // keyless commit does not count.
        Assert.Contains(" - " + "alice".PadLeft(30) + " :  1.5 Commits Per Sprint", output);
        Assert.Contains(" - " + "bob".PadLeft(30) + " :    1 Commits Per Sprint", output);
    }

    [Fact]
    public void NocodeIssuesListsResolvedActiveIssuesNoCommitNames()
    {
        using var server = new StubServer();
        using var cli = WithRepo(server);
        var (code, output) = cli.Run("RB\n", "admin", "nocode-issues");
        Assert.Equal(0, code);
        // Only text after the heading is checked, so keys printed earlier cannot satisfy or break
        // the asserts.
        var listed = output[output.IndexOf("Issues with no Code")..];
        // RB-5 is done and no commit names it; RB-4 is named by a commit and must be left out.
        Assert.Contains("RB-5:            Done : Answer the survey", listed);
        Assert.DoesNotContain("RB-4", listed);
        Assert.DoesNotContain("RB-6", listed);
    }
}
