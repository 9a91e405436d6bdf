/*
 * Builds a changelog for one git branch. It fetches all remotes, reads the branch's log and takes
 * the first issue key from each commit subject. It then loads those issues from Jira and writes a
 * line per issue, with key, status and summary, to a text file and to the console. Keys are kept
 * once each in first-seen order, ignoring case. An issue that fails to load is reported and left
 * out.
 */
using Atlassian.Jira;
using CommandLine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace roustabout.Groups.Admin
{
    [VerbGroup("admin")]
    [Verb("released-issues", HelpText = "Open a project with visual studio")]
    public class ReleaseIssues : Command
    {
        [Value(0, Default = "master", HelpText = "dotnet project type", Required = false)]
        public string branch { get; set; }

        public override async Task<int> Run()
        {
            // Rejects any branch holding a character other than word characters and . / @ { } ~ ^
            // -, so text such as "feature x" fails on the space before anything is passed to git.
            if (Regex.IsMatch(branch ?? "", "[^\\w./@{}~^-]"))
            {
                SuperConsole.Error($"Invalid branch name: {branch}");
                return 1;
            }

            Runner.RunCommand("git fetch --all");
            // Each commit is printed as hash, author name, email, date, subject and body separated
            // by tabs and ended by |, which the split below uses as the record boundary.
            var gitoutput = Runner.RunCommand($"git log {branch} --pretty=format:\"%H%x09%an%x09%ae%x09%ai%x09%s%x09%B|\"");



            var commits = gitoutput.Split('|');
            var issuekeys = new List<string>();

            // Matches keys such as ABC-123; Match takes only the first key in a subject.
            var reg = new Regex("(([A-Z]{1,10})-?)+-\\d+");

            var list = new List<GitCommit>();
            foreach (var c in commits)
            {
                var gc = new GitCommit(c.Split('\t'));
                list.Add(gc);
                var matches = reg.Match(gc.Subject ?? "");
                if (matches.Success)
                {
                    var key = matches.Value;

                    // The case-insensitive check keeps abc-1 and ABC-1 from loading the same issue
                    // twice.
                    if (!issuekeys.Any(i => i.ToLower() == key.ToLower()))
                    {
                        issuekeys.Add(key);
                    }
                }
            }



            var jira = JiraHelper.JiraClient();

            // process issues
            var issues = new List<Atlassian.Jira.Issue>();
            foreach (var issuekey in issuekeys)
            {
                try
                {
                    SuperConsole.Log("Processing " + issuekey);
                    // Issues load one at a time; a failure for one key is logged and the loop
                    // moves on.
                    var issue = jira.Issues.GetIssueAsync(issuekey).GetAwaiter().GetResult();
                    issues.Add(issue);
                }
                catch (Exception)
                {
                    SuperConsole.Error($"Unable to load {issuekey}");
                }
            }

            SuperConsole.Log("Issues Loaded");

            SuperConsole.Log("Building changelog");
            var sb = new StringBuilder();
            sb.AppendLine($"Changelog {branch}");
            sb.AppendLine("");
            foreach (var i in issues)
            {
                // Status is right-aligned in 15 characters so the summaries line up.
                sb.AppendLine($"\t - {i.Key}: {i.Status.ToString().PadLeft(15)} : {i.Summary}");
            }

            // A slash would become a directory path, so "release/1.2" is written to
            // release_1.2-cl.txt in the working directory.
            File.WriteAllText($"{branch.Replace("/", "_")}-cl.txt", sb.ToString());

            SuperConsole.Clear("");

            SuperConsole.LogAll(sb.ToString());




            return 0;
        }
    }
}
