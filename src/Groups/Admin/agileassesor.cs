/*
 * Finds issues in the current Jira project's active sprints that no git commit subject mentions,
 * and prints them. Run first loads each sprint's member keys from the agile REST endpoint, then
 * fetches the full issues with one JQL query per sprint. Next it fetches all remotes, reads the
 * log of every branch, and links each commit to sprint issues whose keys appear in its subject.
 * Issues that no commit links to are collected, and only those with a resolution are printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Atlassian.Jira;
using CommandLine;
using RestSharp.Authenticators;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RestSharp;

namespace roustabout.Groups.Admin
{
    [VerbGroup("admin")]
    [Verb("nocode-issues",
         HelpText = "Jira Issues with no code in active sprints")]
    public class IssuesWithNoCode : Command
    {
        public override async Task<int> Run()
        { 
            var jira = JiraHelper.JiraClient();
            var runstore = RunStore.Instance;

            string projectkey = JiraHelper.GetProjectKey();


            //get all active sprints
            var sprints = await JiraHelper.GetSprints(jira, projectkey, false);

            foreach (var sprint in sprints)
            {

                // The raw agile endpoint supplies sprint membership as JSON, and only the key of
                // each entry is used afterwards.
                var issues = await jira.RestClient.ExecuteRequestAsync(Method.GET, $"/rest/agile/1.0/board/{sprint.originBoardId}/sprint/{sprint.id}/issue");

                var issueskeys = issues["issues"].ToObject<List<Issue>>();

                // An empty sprint gets an empty list so later SelectMany calls over Issues see no
                // null. The continue also skips the JQL query, which would otherwise have an empty
                // "in ()" clause.
                if (issueskeys == null || !issueskeys.Any())
                {
                    sprint.Issues = new List<Atlassian.Jira.Issue>();
                    continue;
                }

                // The keys are comma-joined, so ABC-1 and ABC-2 give "project = P and issuekey in
                // (ABC-1,ABC-2)". The key count is passed as the result limit, so one query can
                // return every member.
                var spissues = await jira.Issues.GetIssuesFromJqlAsync("project = " + projectkey + "  and issuekey  in (" + string.Join(",", issueskeys.Select(i => i.key)) + ") ", issueskeys.Count);

                sprint.Issues = spissues.ToList();
            }
            



            // Fetching first lets the log below include commits that exist only on remote
            // branches.
            Runner.RunCommand("git fetch --all", false);

            // Fields are tab-separated (hash, author name, email, ISO date, subject, body), and
            // each record ends with '|'. Splitting on '|' yields one entry per commit plus a
            // trailing empty entry after the last record.
            var commits = Runner.RunCommand("git log  --branches=* --pretty=format:\"%H%x09%an%x09%ae%x09%ai%x09%s%x09%B|\"", false).Split('|');


            var c = new List<GitCommit>();

            foreach (var commit in commits)
            {
                var cx = new GitCommit(commit.Split('\t'));


                // The pattern matches keys such as ABC-123 and multi-part keys such as AB-CD-12.
                // Matches collects every key in the subject, not just the first.
                var r = new Regex(@"(([A-Z]{1,10})-?)+-\d+");
                var ms = r.Matches(cx.Subject ?? "");

                if (ms.Any())
                {
                    cx.Issues = new List<Atlassian.Jira.Issue>();

                    foreach (Match m in ms)
                    {
                        // A key that is not in any active sprint adds nothing, so Issues can stay
                        // empty even when the subject contains keys.
                        cx.Issues.AddRange(sprints.SelectMany(i => i.Issues).Where(i => i.Key.ToString() == m.Value));
                    }

                    
                }

                c.Add(cx);
            }

            var noCodeIssues = new List<Atlassian.Jira.Issue>();

            int count = 0;

            foreach (var item in sprints.Where(i => i.Issues != null).SelectMany(i => i.Issues))
            {
                // Commits whose subject had no key keep a null Issues list and are filtered out
                // first. A sprint issue counts as covered if any remaining commit holds an issue
                // with the same key.
                if (!c.Where(gc => gc.Issues != null).Any(gc => gc.Issues.Any(ci => ci.Key == item.Key)))
                {
                    noCodeIssues.Add(item);
                }

                count++;
            }


            SuperConsole.Clear("");

            //output
            var sb = new StringBuilder();

            sb.AppendLine("Issues with no Code in active sprints");
            sb.AppendLine("");
            
            // The search covers every sprint issue, but only issues with a resolution reach the
            // output.
            foreach (var issue in noCodeIssues.Where(i => i.Resolution != null))
            {
                // The status is padded to 15 characters so the summaries line up in a column.
                sb.AppendLine($"\t - {issue.Key}: {issue.Status.ToString().PadLeft(15)} : {issue.Summary}");
            }

            SuperConsole.LogAll(sb.ToString());


            return 0;
        }
    }


    public class Customfield_11000
    {
        public bool hasEpicLinkFieldDependency { get; set; }
        public bool showField { get; set; }
        public Noneditablereason nonEditableReason { get; set; }
    }

    public class Noneditablereason
    {
        public string reason { get; set; }
        public string message { get; set; }
    }

    public class Color
    {
        public string key { get; set; }
    }

    public class Timetracking
    {
    }

    public class Aggregateprogress
    {
        public int progress { get; set; }
        public int total { get; set; }
    }

    public class Progress
    {
        public int progress { get; set; }
        public int total { get; set; }
    }
}
