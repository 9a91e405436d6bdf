/*
 * Starts work on a Jira issue. It resolves the issue, picking from the user's active issues when
 * no key is given, and reads the source branch from a pr- label. It then moves the issue to In
 * Progress, checks out or creates its feature branch, and opens the issue page. Git commands run
 * through Runner in order, so the fetch finishes before the branch check.
 */
using Atlassian.Jira;
using CommandLine;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace roustabout.Groups.Work
{
    [VerbGroup("work")]
    [Verb("start", HelpText = "Start work on an issue")]
    public class StartWork : Command
    {
        [Value(0, HelpText = "Issue to start work on", Required = true)]
        public string IssueKey { get; set; }

        public override async Task<int> Run()
        {

            var jira = JiraHelper.JiraClient();

            var user = await JiraHelper.Me(jira);

            var projectKey = JiraHelper.GetProjectKey();

            if (String.IsNullOrEmpty(IssueKey))
            {
                var active = await JiraHelper.GetActiveIssues(jira, projectKey);

                // Only active issues assigned to the current user are offered.
                active = active.Where(i => i.Assignee == user.Username).ToList();

                IssueKey = SuperConsole.Menu("Select issue", active.Select(i => i.Key.Value).ToArray());
            }

            var issue = await jira.Issues.GetIssueAsync(IssueKey);
            if(issue == null)
            {
                SuperConsole.Log("Issue not found: " + IssueKey);
                return 1;
            }

            // Each label of the form pr-<branch> names a possible source branch, so pr-develop
            // gives develop; when there are several, the user picks one.
            var target = issue.Labels.Where(l => l.StartsWith("pr-")).Select(t => t.Substring(3));
            if(!target.Any())
            {
                SuperConsole.Log($"No targets found set a pr-<target> on the issue {issue.Key}");
                return 1;
            }

            string t = target.FirstOrDefault();
            if(target.Count() > 1)
            {
                t = SuperConsole.Menu("Select source branch", target.ToArray());
            }

            // Both names are placed into git command lines, so each must match a ref-like pattern
            // that also allows slashes; a name with a space fails.
            if (!IsSafeRefName(issue.Key.Value) || !IsSafeRefName(t))
            {
                SuperConsole.Log("Invalid issue key or branch name");
                return 1;
            }

            Runner.RunPSCommand("git fetch --all");

            var branch = Runner.RunPSCommand($"git rev-parse --abbrev-ref feature/{issue.Key}");

            // The branch counts as existing when rev-parse printed anything other than git's
            // ambiguous-argument error.
            var branchexists = !String.IsNullOrEmpty(branch) && !branch.Contains("fatal: ambiguous argument");

            
            // The transition runs before any checkout, so a later git failure still leaves the
            // issue in progress.
            await issue.WorkflowTransitionAsync("In Progress");

            if (branchexists)
            {
                Runner.RunPSCommand($"git checkout feature/{issue.Key}");
                Runner.RunPSCommand("git pull");

            }
            else
            {
                // https://www.atlassian.com/git/tutorials/making-a-pull-request
                Runner.RunPSCommand("git checkout " + t);
                Runner.RunPSCommand("git pull");
                // The new feature branch is cut from the freshly pulled source branch.
                Runner.RunPSCommand($"git checkout -b feature/{issue.Key}");
            }

            var url = $"{jira.Url}/browse/{issue.Key}";
            // The issue page is opened through explorer, with the URL quoted.
            Runner.RunCommand("explorer \"" + url + "\"");

            return 0;
        }

        private static bool IsSafeRefName(string name)
        {
            return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^[A-Za-z0-9_][A-Za-z0-9._/\-]*$");
        }
    }
}
