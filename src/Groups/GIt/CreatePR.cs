/*
 * Starts a code review for the current branch. It refuses to proceed if the working tree has
 * changes, reads the Jira key from the branch name, and for each "pr-" label on the issue opens
 * the Bitbucket new pull request page for that target. For each target it also comments on the
 * issue and moves it to Code Review. The classes after the command are plain property types shaped
 * like a pull request payload, with refs, repository, project, reviewers and links.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommandLine;
using RestSharp.Authenticators;
using RestSharp.Serializers;

namespace roustabout.Groups.GIt
{
    [VerbGroup("work")]
    [Verb("code-review", HelpText = "Create pr from current branch target to correct branch(s)")]
    public class CreatePR : Command
    {
        public override async Task<int> Run()
        {
            // git status -s prints nothing for a clean tree, so any output, including untracked
            // files, counts as uncommitted changes.
            var status = Runner.RunPSCommand("git status -s", true);

            var repo = Runner.RunPSCommand("git remote get-url origin", true);

            string bitbucketapirepourl = BitBucketHelper.BitBucketAPIUrlFromRepo(repo);

            string repourl = BitBucketHelper.BitBucketUrlFromRepo(repo);

            if (!string.IsNullOrEmpty(status))
            {
                SuperConsole.Log("There are uncommited changes please commit and push");
                return 1;
            }

            // When HEAD is detached this prints "HEAD", which has no key and leads to the "Issue
            // not defined" message.
            var branch = Runner.RunPSCommand("git rev-parse --abbrev-ref HEAD", true);

            var r = new System.Text.RegularExpressions.Regex(@"(([A-Z]{1,10})-?)+-\d+");
            var m = r.Match(branch);

            if (m.Success)
            {
                SuperConsole.Log("Puling issue " + m.Value);

                var jira = JiraHelper.JiraClient();

                var issue = await jira.Issues.GetIssueAsync(m.Value);

                // A label such as "pr-develop" names the target branch "develop".
                var prtargets = issue.Labels.Where(l => l.StartsWith("pr-"));

                if (!prtargets.Any())
                {
                    SuperConsole.Log(string.Format("No targets found set a pr-<target> on the issue {0}", issue.Key));

                }

                else
                {
                    // Pushing first makes sure the source branch exists on the remote before the
                    // pull request pages open.
                    Runner.RunPSCommand("git push --set-upstream origin " + branch, true);

                    foreach (string prt in prtargets)
                    {
                        var target = prt.Replace("pr-", "");
                        SuperConsole.Log("Making pull request to " + target);

                        // For example, this builds
                        // repourl/pull-requests/new?dest=develop&source=ABC-12-fix.
                        var prurl =  repourl + "/pull-requests/new?dest="+target+ "&source="+ branch;

                        // explorer opens the URL with the default browser on Windows.
                        Runner.RunCommand("explorer \"" + prurl + "\"",true);
                        

                        // This and the transition run inside the loop, so each target adds its own
                        // comment and repeats the transition request.
                        await issue.AddCommentAsync("Created pull request and moved to Code Review");

                        await issue.WorkflowTransitionAsync("Code Review");
                    }
                }
                
            }

            else
            {
                SuperConsole.Log("Issue not defined in " + branch);
            }

            
            // Returns 0 even when the issue has no targets or the branch has no key. Only a dirty
            // working tree returns 1.
            return 0;
        }

    }

    public class PRObject
    {
        public string title { get; set; }
        public string description { get; set; }
        public string state { get; set; }
        public bool open { get; set; }
        public bool closed { get; set; }
        public refspec fromRef { get; set; }
        public refspec toRef { get; set; }
        public bool locked { get; set; }
        public Reviewer[] reviewers { get; set; }
        public Links links { get; set; }
    }

    public class refspec {
                        public string id { get; set; }
                        public Repository repository { get; set; }
                    }

    public class Repository
    {
        public string slug { get; set; }
        public object name { get; set; }
        public Project project { get; set; }
    }

    public class Project
    {
        public string key { get; set; }
    }

    public class Links
    {
        public object[] self { get; set; }
    }

    public class Reviewer
    {
        public User user { get; set; }
    }

    public class User
    {
        public string name { get; set; }
    }
}
