/*
 * Reports each developer's average story points per sprint. An issue's points are credited to the
 * distinct authors of the commits whose subjects name it. Run gets the project's sprints and calls
 * ProcessSprint to attach issues and link commits. It then fills one SprintDetail per sprint and
 * averages each developer's points over the sprints in which they earned any.
 */
using Atlassian.Jira;
using CommandLine;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace roustabout.Groups.Admin
{
    [VerbGroup("admin")]
    [Verb("sprint-points")]
    public class SprintPoints : Command
    {
        public override async Task<int> Run()
        {
            var jira = JiraHelper.JiraClient();

            var store = RunStore.Instance;

            var projectkey = JiraHelper.GetProjectKey();

            var sprints = await JiraHelper.GetSprints(jira, projectkey, true);

            List<GitCommit> gitissues = await ProcessSprint(jira, projectkey, sprints);

            var details = new List<SprintDetail>();

            foreach (var sprint in sprints)
            {
                var detail = new SprintDetail(sprint.name);

                foreach (var issue in sprint.Issues)
                {
                    var devs = gitissues.Where(c => c.Issues?.Any(i => i.Key?.Value == issue.Key?.Value) == true)
                        .Select(c => c.Author)
                        .GroupBy(c => c)
                        .Select(g => g.FirstOrDefault())
                        .ToList();

                    int issuePoints = 1;
                    int.TryParse(issue.CustomFields["Story Points"]?.Values[0], out issuePoints);
                    if (devs.Count > 0)
                    {
                        // Dividing by the author count keeps the issue total intact: 3 points and
                        // three authors give 1 each.
                        detail.AddDevelopers(devs, issuePoints / (double)devs.Count);
                    }
                    // else Ignore the points because it has not be worked on
                }

                details.Add(detail);
            }


            // Averages over only the sprints where the developer has an entry: 2.5 in one and 3.5
            // in another print as 3 per sprint, highest first.
            foreach (var dev in details.SelectMany(s => s.DevPoints.Select(d => d.Key)).GroupBy(d => d).Select(g => g.FirstOrDefault()).ToDictionary(c => c, d => details.Sum(s => s.DevPoints.ContainsKey(d) ? s.DevPoints[d] : 0) / details.Count(s => s.DevPoints.ContainsKey(d))).OrderByDescending(d => d.Value))
            {
                SuperConsole.Log(" - " + dev.Key.PadLeft(30) + " : " + Math.Round(dev.Value, 2).ToString().PadLeft(4) + " Per Sprint");
            }


            return 0;
        }

        /// <summary>
        /// Shared with SprintCommits. It assigns sprint.Issues for every sprint before reading any
        /// commits, because commit links are resolved against those lists. It then fetches every
        /// remote, reads the log of all local branches and returns one GitCommit per record,
        /// whether linked or not.
        /// </summary>
        public static async Task<List<GitCommit>> ProcessSprint(Jira jira, string projectkey, List<Sprint> sprints)
        {
            foreach (var sprint in sprints)
            {
                var ret = await jira.RestClient.ExecuteRequestAsync(RestSharp.Method.GET, $"/rest/agile/1.0/board/{sprint.originBoardId}/sprint/{sprint.id}/issue");
                var json = ret["issues"];
                var iss = json.ToObject<List<Issue>>();

                // Keys from the board endpoint are narrowed to the project by JQL; an empty sprint
                // skips the search and gets an empty list.
                var jql = $"project = {projectkey}  and issuekey  in ({string.Join(",", iss.Select(i => i.key))}) ";
                var issues = iss.Any() ? await jira.Issues.GetIssuesFromJqlAsync(new IssueSearchOptions(jql) { MaxIssuesPerRequest = iss.Count }) : Enumerable.Empty<Atlassian.Jira.Issue>();

                sprint.Issues = issues.ToList();

            }

            var reg = new Regex(@"(([A-Z]{1,10})-?)+-\d+");

            Runner.RunCommand("git fetch --all");
            var gitoutput = Runner.RunCommand("git log  --branches=* --pretty=format:\"%H%x09%an%x09%ae%x09%ai%x09%s%x09%B|\"");

            var commits = gitoutput.Split('|');
            var list = new List<GitCommit>();
            foreach (var c in commits)
            {
                var gc = new GitCommit(c.Split('\t'));
                var matches = reg.Matches(gc.Subject ?? "");
                // Matches finds every key, so ABC-12 and ABC-15 in one subject link both issues;
                // keys in no loaded sprint add nothing, and a subject with no key leaves Issues
                // null.
                if (matches.Any())
                {
                    gc.Issues = new List<Atlassian.Jira.Issue>();
                    foreach (Match issuekey in matches)
                    {
                        gc.Issues.AddRange(sprints.SelectMany(i => i.Issues).Where(i => $"{i.Key}" == issuekey.Value));
                    }
                }
                list.Add(gc);
            }

            return list;
        }
    }
}
