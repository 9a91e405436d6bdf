/*
 * Builds Jira clients from values held in SecureLocalStore and reads agile data: the sprints of a
 * project's scrum boards and the issues in them. JiraClient and Me only read stored credentials,
 * which the login command writes. GetProjectKey prompts once and caches the key in RunStore.
 * GetActiveIssues calls GetSprints, fetches each sprint's issue keys through the agile REST API,
 * then loads full issues with one JQL query per sprint.
 */
using Atlassian.Jira;
using Newtonsoft.Json;
using roustabout.Groups.Admin;
using roustabout.oauth2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using RestSharp;

namespace roustabout.Groups {
    public class JiraHelper {
        /// <summary>
        /// Marked obsolete with the error flag set, so any call to it fails to compile.
        /// </summary>
        [Obsolete("", true)]
        public static async Task<Jira> OauthJira() {
            var cli = new OAuthCli("YOUR_CLIENT_ID", "YOUR_CLIENT_SECRET", 20193, "https://auth.atlassian.com/oauth/token",
                "https://auth.atlassian.com/authorize?audience=api.atlassian.com&scope=read:jira-user write:jira-work manage:jira-project read:jira-work&prompt=consent");
            var token = SecureLocalStore.GetValueOrDefault("jira_token", "");
            var url = SecureLocalStore.GetValueOrDefault("jira_url", "");
            if (string.IsNullOrEmpty(url)) {
                url = SuperConsole.Prompt("JIRA Url: ");
                SecureLocalStore.StoreValue("jira_url", url);
            }
            if (string.IsNullOrEmpty(token)) {
                var tokens = await cli.Login();
                token = tokens.Token;
                SecureLocalStore.StoreValue("jira_token", tokens.Token);
            }
            try {
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // Test the token.
                var response = await client.GetStringAsync("https://api.atlassian.com/oauth/token/accessible-resources");

                var sites = JsonConvert.DeserializeAnonymousType(response, new[] { new { name = "", id = "" } });
                url = $"https://{sites[0].name}.atlassian.net";
            } catch {
                // On any failure the stored token is cleared and the method calls itself, which
                // sends it back through cli.Login because the token is now empty.
                SecureLocalStore.StoreValue("jira_token", "");
                return await OauthJira();
            }
            var jira = Jira.CreateRestClient(url);
            jira.RestClient.RestSharpClient.AddDefaultHeader("Authorization", $"Bearer {token}");
            return jira;
        }
        public static Jira JiraClient() {
            var user = SecureLocalStore.GetValueOrDefault("jira_user", "");
            var pass = SecureLocalStore.GetValueOrDefault("jira_pass", "");
            var url = SecureLocalStore.GetValueOrDefault("jira_url", "");
            // No check is made here; whatever is stored, even empty, is passed to
            // CreateRestClient.
            return Jira.CreateRestClient(url, user, pass);
        }
        public async static Task<JiraUser> Me(Jira jira) {
            var user = SecureLocalStore.GetValueOrDefault("jira_user", "");
            // Searches by the stored user name and takes the first match, or null when none is
            // found.
            return (await jira.Users.SearchUsersAsync(user)).FirstOrDefault();
        }
        public static string GetProjectKey() {
            var key = RunStore.Instance.GetValueOrDefault("JIRA_project", "");
            if (string.IsNullOrEmpty(key)) {
                key = SuperConsole.Prompt("JIRA Project key: ");
                RunStore.Instance.StoreValue("JIRA_project", key);
            }
            return key;
        }
        public async static Task<List<Sprint>> GetSprints(Jira jira, string projectkey, bool all = false) {
            // Only boards of type scrum are read; all=false asks each for active sprints only,
            // otherwise for every sprint.
            var boards = (await jira.RestClient.ExecuteRequestAsync(RestSharp.Method.GET, "rest/agile/1.0/board?projectKeyOrId=" + projectkey))["values"].ToObject<List<Board>>();
            List<Sprint> sprints = new List<Sprint>();
            foreach (var board in boards) {
                if (board.type == "scrum") {
                    if (!all) {
                        var sprint = await jira.RestClient.ExecuteRequestAsync(RestSharp.Method.GET, $"/rest/agile/1.0/board/{board.id}/sprint?state=active");
                        sprints.AddRange(sprint["values"].ToObject<List<Sprint>>());
                    } else {
                        var sprint = await jira.RestClient.ExecuteRequestAsync(RestSharp.Method.GET, $"/rest/agile/1.0/board/{board.id}/sprint");
                        sprints.AddRange(sprint["values"].ToObject<List<Sprint>>());
                    }
                }
            }
            // A sprint returned by more than one board is kept once, by id; sprint 7 seen from two
            // boards appears once.
            sprints = sprints.GroupBy(i => i.id).Select(i => i.FirstOrDefault()).ToList();
            return sprints;
        }
        public async static Task<List<Atlassian.Jira.Issue>> GetActiveIssues(Jira jira, string projectkey) {
            SuperConsole.Log("Get all active issues");
            var sprints = await GetSprints(jira, projectkey);

            foreach (var sprint in sprints) {
                // Each sprint's issues are read from the board it originated on.
                var issuesFromSprints = (await jira.RestClient.ExecuteRequestAsync(RestSharp.Method.GET, $"/rest/agile/1.0/board/{sprint.originBoardId}/sprint/{sprint.id}/issue"))["issues"].ToObject<List<roustabout.Groups.Admin.Issue>>();
                // The keys become one JQL list, such as issuekey in (ABC-1,ABC-2) with a maximum
                // of 2 results; a sprint with no issues gets an empty list without a query.
                var issues = issuesFromSprints.Any() ? await jira.Issues.GetIssuesFromJqlAsync($"project = {projectkey}  and issuekey  in ({string.Join(",", issuesFromSprints.Select(i => i.key))}) ", issuesFromSprints.Count) : Enumerable.Empty<Atlassian.Jira.Issue>();
                sprint.Issues = issues.ToList();
            }
            // Issues in several sprints are flattened and kept once per key.
            return sprints.SelectMany(s => s.Issues).GroupBy(i => i.Key).Select(g => g.FirstOrDefault()).ToList();
        }
    }
}
