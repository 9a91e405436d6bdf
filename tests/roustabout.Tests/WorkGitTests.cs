/*
 * Runs the `work` and `git` commands in a real git clone against a `StubServer` that serves the
 * issues. `WithClone` gives each test a clone of a bare origin holding `develop` and `master`,
 * with the Jira login settings already in place. The tests then check branches through `Sh` and
 * issue states through `server.Issue`: starting work on an issue, refusing unsafe issues, opening
 * a code review, and deleting branches of resolved issues.
 */
namespace roustabout.Tests;

public class WorkGitTests
{
    /// <summary>
    /// A clone whose origin is a bare repository with the branches develop and master.
    /// </summary>
    static Cli WithClone(StubServer server)
    {
        var cli = new Cli();
        cli.Settings(server.JiraLogin());
        // The bare origin sits beside the working folder, and one empty commit is pushed as both
        // `develop` and `master`, so the two branches start equal and only the cloned branch
        // exists locally.
        cli.Sh("git init -q --bare ../origin.git && git clone -q ../origin.git . && git commit -q --allow-empty -m init && git push -q origin HEAD:develop HEAD:master");
        return cli;
    }

    [Fact]
    public void WorkStartBranchesFromThePulledTarget()
    {
        using var server = new StubServer();
        using var cli = WithClone(server);
        // develop moves on in origin after the clone.
        cli.Sh("git clone -q -b develop ../origin.git ../other && cd ../other && git commit -q --allow-empty -m ahead && git push -q");

        // The stdin answer `RB` is given for the first start.
        var (code, output) = cli.Run("RB\n", "work", "start", "RB-3");
        Assert.Equal(0, code);
        Assert.Contains($"explorer: {server.Url}/browse/RB-3", output);
        Assert.Equal("In Progress", (string)server.Issue("RB-3")["status"]["name"]);
        // The new branch's tip is the `ahead` commit, so `develop` was pulled from origin before
        // branching.
        Assert.Equal("feature/RB-3\nahead\n", cli.Sh("git rev-parse --abbrev-ref HEAD && git log -1 --format=%s"));

        // Started again, the branch is checked out as it is.
        cli.Sh("git checkout -q master");
        // The second start needs no input and still succeeds.
        Assert.Equal(0, cli.Run("", "work", "start", "RB-3").Code);
        Assert.Equal("feature/RB-3\n", cli.Sh("git rev-parse --abbrev-ref HEAD"));
    }

    [Fact]
    public void WorkStartRefusesIssuesWithoutASafeTarget()
    {
        using var server = new StubServer();
        using var cli = WithClone(server);
        var (code, output) = cli.Run("RB\n", "work", "start", "RB-1");
        Assert.Equal(1, code);
        Assert.Contains("No targets found", output);

        (code, output) = cli.Run("", "work", "start", "RB-6");
        Assert.Equal(1, code);
        Assert.Contains("Invalid issue key or branch name", output);
        // The status is still `To Do`, so the rejection happens before any issue transition.
        Assert.Equal("To Do", (string)server.Issue("RB-6")["status"]["name"]);
    }

    [Fact]
    public void CodeReviewPushesAndMovesTheIssue()
    {
        using var server = new StubServer();
        using var cli = WithClone(server);
        cli.Sh("git checkout -q -b feature/RB-3 && touch notes.txt");
        // The untracked `notes.txt` counts as an uncommitted change, so the code review is
        // refused.
        var (code, output) = cli.Run("", "work", "code-review");
        Assert.Equal(1, code);
        Assert.Contains("There are uncommited changes", output);

        cli.Sh("git add notes.txt && git commit -q -m 'RB-3 notes'");
        (code, output) = cli.Run("", "work", "code-review");
        Assert.Equal(0, code);
        Assert.Contains("pull-requests/new?dest=develop&source=feature/RB-3", output);
        // The branch now exists on origin, so `code-review` pushed it.
        Assert.Contains("refs/heads/feature/RB-3", cli.Sh("git ls-remote origin"));
        var issue = server.Issue("RB-3");
        Assert.Equal("Code Review", (string)issue["status"]["name"]);
        Assert.Equal("Created pull request and moved to Code Review", (string)issue["comment"]["comments"][0]["body"]);
    }

    [Fact]
    public void BurnBranchesListsThenDeletesBranchesOfLongResolvedIssues()
    {
        using var server = new StubServer();
        using var cli = WithClone(server);
        // Both feature branches exist locally and on origin.
        cli.Sh("git branch feature/RB-1 && git branch feature/RB-3 && git push -q origin feature/RB-1 feature/RB-3");

        var (code, output) = cli.Run("", "git", "burn-branches", "-l");
        Assert.Equal(0, code);
        Assert.Contains("feature/RB-1".PadLeft(30) + ":       RB-1 - Set up the build", output);
        Assert.Contains("origin/feature/RB-1".PadLeft(30) + ":       RB-1 - Set up the build", output);
        // Under the stub's issue data only `RB-1` qualifies, so `RB-3` is not listed.
        Assert.DoesNotContain("RB-3 -", output);

        // The two `y` answers confirm the deletions, and `--remote` also removes the origin
        // branch.
        Assert.Equal(0, cli.Run("y\ny\n", "git", "burn-branches", "--remote").Code);
        // `develop` is absent because it only exists on origin; the setup pushed it without
        // creating a local branch.
        Assert.Equal("feature/RB-3\nmaster\n", cli.Sh("git branch --format='%(refname:short)'"));
        var remote = cli.Sh("git ls-remote origin");
        Assert.DoesNotContain("feature/RB-1", remote);
        Assert.Contains("feature/RB-3", remote);
    }
}
