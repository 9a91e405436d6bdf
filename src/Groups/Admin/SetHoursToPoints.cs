/*
 * For each sprint of the project, loads the sprint's issues from Jira and records a one-minute
 * worklog on each that resets its remaining estimate to its story points in hours. The issue keys
 * come from the agile board endpoint, and the full issues come from a JQL search on those keys. An
 * issue whose update fails is reported and skipped.
 */
using Atlassian.Jira;
using CommandLine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace roustabout.Groups.Admin
{
    [VerbGroup("admin")]
    [Verb("set-hours-to-points", HelpText = "sets issues hours to match points")]
    public class SetHoursToPoints : Command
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
                var json = ret["issues"];
                var iss = json.ToObject<List<Issue>>();

                var jql = $"project = {projectkey}  and issuekey  in ({string.Join(",", iss.Select(i => i.key))}) ";
                // An empty sprint skips the search, which would otherwise send an empty in ()
                // list; the page size equals the key count so one request returns them all.
                var issues = iss.Any() ? await jira.Issues.GetIssuesFromJqlAsync(new IssueSearchOptions(jql) { MaxIssuesPerRequest = iss.Count }) : Enumerable.Empty<Atlassian.Jira.Issue>();


                foreach (var issue in issues)
                {
                    try
                    {
                        // A missing field or a non-integer value such as 2.5 throws into the catch
                        // below; 3 points gives a remaining estimate of 3h.
                        var points = int.Parse(issue.CustomFields["Story Points"].Values[0]);
                        SuperConsole.Log($"Adding Hours to {points} for {issue.Key}");
                        await issue.AddWorklogAsync("1m", Atlassian.Jira.WorklogStrategy.NewRemainingEstimate, $"{points}h");
                    }
                    catch
                    {
                        SuperConsole.Error($"Unable to update hours estimate for {issue.Key}");
                    }
                }
            }




            return 0;
        }
    }
}
