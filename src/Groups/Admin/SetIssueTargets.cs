/*
 * Tags sprint issues with a pull-request target label taken from the sprint goal. For each sprint
 * it fetches the board's issue list and looks in the goal for a ${...} JSON fragment with a target
 * property. When one is found, it adds the label pr-<target> to every issue in that sprint that
 * lacks it and saves each change. The loaded issues are also stored on the sprint object.
 */
using Atlassian.Jira;
using CommandLine;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace roustabout.Groups.Admin
{
    [VerbGroup("admin")]
    [Verb("set-targets", HelpText = "set issue branch pull request targets")]
    public class SetIssueTargets : Command
    {
        public override async Task<int> Run()
        {
            var jira = JiraHelper.JiraClient();

            var store = RunStore.Instance;

            var projectkey = JiraHelper.GetProjectKey();

            var sprints = await JiraHelper.GetSprints(jira, projectkey);

            foreach (var sprint in sprints)
            {

                var ret = await jira.RestClient.ExecuteRequestAsync(RestSharp.Method.GET, $"/rest/agile/1.0/board/{sprint.originBoardId}/sprint/{sprint.id}/issue");

                // Greedy match from ${ to the last }: for a goal ending ${"target":"develop"},
                // trimming the $ leaves JSON whose target is develop, giving the label pr-develop.
                var reg = new Regex(@"\${.*\:*\}");
                var match = reg.Match(sprint.goal ?? "");
                if (match.Success)
                {
                    var target = JsonConvert.DeserializeAnonymousType(match.Value.TrimStart('$'), new { target = "" });
                    // An absent or empty target leaves the sprint untouched.
                    if (!string.IsNullOrEmpty(target.target))
                    {
                        SuperConsole.Log("Processing " + sprint.name + " with target: " + target.target);

                       
                        var json = ret["issues"];
                        var iss = json.ToObject<List<Issue>>();

                        var jql = $"project = {projectkey}  and issuekey  in ({string.Join(",", iss.Select(i => i.key))}) ";
                        var issues = iss.Any() ? await jira.Issues.GetIssuesFromJqlAsync(new IssueSearchOptions(jql) { MaxIssuesPerRequest = iss.Count }) : Enumerable.Empty<Atlassian.Jira.Issue>();
                        sprint.Issues = issues.ToList();

                        foreach (var issue in issues)
                        {
                            // The check keeps reruns from adding the same label twice or saving
                            // unchanged issues.
                            if (!issue.Labels.Contains($"pr-{target.target}"))
                            {
                                SuperConsole.Log($"Adding Label pr-{target.target} to {issue.Key}");
                                issue.Labels.Add($"pr-{target.target}");
                                issue.SaveChanges();
                            }
                        }

                    }
                }


            }




            return 0;
        }
    }
}
