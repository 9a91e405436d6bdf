/*
 * Lists or deletes git branches whose Jira issue was resolved more than 30 days ago. Run reads
 * local and remote-tracking branch names, links each one to its issue in parallel through
 * JiraBranch.Link, then filters the results and sorts them newest resolution first. With --list it
 * prints the local and remote groups. Otherwise it deletes local branches after a confirmation,
 * and with --remote it also deletes remote ones after a second confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Atlassian.Jira;
using CommandLine;

namespace roustabout.Groups.GIt
{
    [VerbGroup("git")]
    [Verb("burn-branches", HelpText = "Create a list of branches to be burned (JIRA Issue is Resolved")]
    public class BurnBranches : Command
    {
        [Option('l', "list")]
        public bool ListOnly { get; set; }

        [Option("remote")]
        public bool Remote { get; set; }

        public override async Task<int> Run()
        {
            //get a list of branches
            var output =
                Runner.RunPSCommand("git branch -a --format '%(refname:short)|'", false)
                    .Split('|', StringSplitOptions.RemoveEmptyEntries);

            var jira = JiraHelper.JiraClient();

            var branchobjects = new List<JiraBranch>();

            // Link is async but ForAll takes a synchronous delegate, so each call is blocked on.
            // List<T> is not thread-safe, so adds are locked. Insertion order varies from run to
            // run, but the sort below fixes the final order.
            output.AsParallel().ForAll(branch =>
            {
                var b = new JiraBranch(branch);
                b.Link(jira).GetAwaiter().GetResult();
                lock (branchobjects)
                {
                    branchobjects.Add(b);
                }
            });

            // Issue stays null when the lookup failed, so ?. drops those branches. If resolved 31
            // days ago, a branch passes the cutoff; if resolved 29 days ago, it is kept.
            var items = branchobjects.Where(b => b != null && b.HasIssue)
                .Where(b => b.Issue?.Resolution != null && b.Issue.ResolutionDate < DateTime.Now.AddDays(-30))
                .ToList()
                .OrderByDescending(b => b.Issue.ResolutionDate).ToList();

            // Remote was set by Link for names starting with "origin".
            var localitems = items.Where(b => !b.Remote);
            var remoteitems = items.Where(b => b.Remote);

            //print them
            if (ListOnly)
            {
                SuperConsole.Log("Local Branches:");
                foreach (var i in localitems)
                {
                    SuperConsole.Log($"{i.Branch.PadLeft(30)}: {i.Issue.Key.Value.PadLeft(10)} - {i.Issue.Summary}");
                }

                SuperConsole.Log("");
                SuperConsole.Log("Remote Branches:");
                foreach (var i in remoteitems)
                {
                    SuperConsole.Log($"{i.Branch.PadLeft(30)}: {i.Issue.Key.Value.PadLeft(10)} - {i.Issue.Summary}");
                }
            }

            else
            {
                
                SuperConsole.Log("Removing Local Branches:");

                if (SuperConsole.Confirm("Are you sure you want to remove local branches?"))
                {
                    foreach (var i in localitems)
                    {
                        SuperConsole.Log($"{i.Branch.PadLeft(30)}: {i.Issue.Key.Value.PadLeft(10)} - {i.Issue.Summary}");
                        // git branch -d refuses to delete branches that are not fully merged, so
                        // those branches remain and git reports an error.
                        Runner.RunPSCommand("git branch -d " + QuoteArgument(i.Branch), true);
                    }
                }

                // Remote deletion needs both the absence of --list and the --remote flag, plus its
                // own confirmation.
                if (Remote)
                {
                    SuperConsole.Log("Removing Remote Branches:");

                    if (SuperConsole.Confirm("Are you sure you want to remove remote branches? (this cannot be undone!!!)"))
                    {
                        foreach (var i in remoteitems)
                        {
                            SuperConsole.Log($"{i.Branch.PadLeft(30)}: {i.Issue.Key.Value.PadLeft(10)} - {i.Issue.Summary}");
                            // Substring(7) strips the "origin/" prefix, so "origin/ABC-12-fix"
                            // pushes a delete for "ABC-12-fix".
                            Runner.RunPSCommand("git push origin --delete " + QuoteArgument(i.Branch.Substring(7)), true);
                        }
                    }
                }
            }




            return 0;
        }

        /// <summary>
        /// Wraps the value in a PowerShell single-quoted string with embedded quotes doubled, so
        /// it's becomes 'it''s'. A null value becomes ''.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }

    /// <summary>
    /// Holds one branch name together with the remote flag, issue key and issue that Link resolves
    /// for it.
    /// </summary>
    class JiraBranch
    {
        public string Branch { get; private set; }

        public JiraBranch(string branch)
        {
            Branch = branch;
        }

        public string JiraIssueKey { get; private set; }

        public bool HasIssue { get; private set; }

        public Issue Issue { get; private set; }

        public bool LoadError { get; private set; }

        public bool Remote { get; private set; }

        /// <summary>
        /// HasIssue becomes true whenever a key is found, even if the fetch then fails. In that
        /// case LoadError is set and Issue stays null.
        /// </summary>
        public async Task Link(Jira jira)
        {
            HasIssue = false;

            if (Branch.StartsWith("origin"))
            {
                Remote = true;
            }

            // Only the first match is used, so "feature/ABC-12-x" yields ABC-12. Lowercase text
            // never matches.
            var r = new Regex(@"(([A-Z]{1,10})-?)+-\d+");
            var m = r.Match(Branch);

            if (m.Success)
            {
                JiraIssueKey = m.Value;

                HasIssue = true;

                try
                {
                    Issue = await jira.Issues.GetIssueAsync(JiraIssueKey);
                }
                catch (Exception)
                {
                    LoadError = true;
                }

            }
        }
    }
}
