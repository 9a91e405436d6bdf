// Replacement for the Atlassian.SDK package (not served by NuGet here): the members roustabout
// calls, over Jira's REST v2 API.
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Atlassian.Jira
{
    public class Jira
    {
        private Jira(string url, IRestClient client)
        {
            Url = url;
            RestClient = new JiraRestClient(client);
            Issues = new IssueService(this);
            Projects = new ProjectService(this);
            Users = new UserService(this);
        }

        public static Jira CreateRestClient(string url, string username = null, string password = null)
        {
            var client = new RestClient(url);
            if (username != null)
            {
                client.Authenticator = new HttpBasicAuthenticator(username, password);
            }
            return new Jira(url, client);
        }

        public string Url { get; }
        public JiraRestClient RestClient { get; }
        public IssueService Issues { get; }
        public ProjectService Projects { get; }
        public UserService Users { get; }
    }

    public class JiraRestClient
    {
        public JiraRestClient(IRestClient client)
        {
            RestSharpClient = client;
        }

        public IRestClient RestSharpClient { get; }

        public Task<JToken> ExecuteRequestAsync(Method method, string resource)
        {
            return ExecuteRequestAsync(method, resource, null);
        }

        /// <summary>
        /// Sends the request and returns the body as JSON; a non-success answer throws with the
        /// status and the server's text.
        /// </summary>
        public async Task<JToken> ExecuteRequestAsync(Method method, string resource, object body)
        {
            var request = new RestRequest(resource.TrimStart('/'), method);
            if (body != null)
            {
                request.AddParameter("application/json", JToken.FromObject(body).ToString(), ParameterType.RequestBody);
            }
            var response = await RestSharpClient.ExecuteAsync(request);
            if (!response.IsSuccessful)
            {
                throw new InvalidOperationException($"Response Status Code: {(int)response.StatusCode}. Response Content: {response.Content}{response.ErrorMessage}");
            }
            return string.IsNullOrEmpty(response.Content) ? JValue.CreateNull() : JToken.Parse(response.Content);
        }
    }

    public class IssueSearchOptions
    {
        public IssueSearchOptions(string jql)
        {
            Jql = jql;
        }

        public string Jql { get; }

        /// <summary>
        /// The page size; when null, 20. One page is fetched.
        /// </summary>
        public int? MaxIssuesPerRequest { get; set; }
    }

    public class IssueService
    {
        private readonly Jira jira;
        private Dictionary<string, string> fieldNames;

        internal IssueService(Jira jira)
        {
            this.jira = jira;
        }

        /// <summary>
        /// The page size of a search that gives none.
        /// </summary>
        private const int DefaultMaxIssues = 20;

        public async Task<Issue> GetIssueAsync(string key)
        {
            return new Issue(jira, await jira.RestClient.ExecuteRequestAsync(Method.GET, "rest/api/2/issue/" + Uri.EscapeDataString(key)), await FieldNames());
        }

        public Task<IEnumerable<Issue>> GetIssuesFromJqlAsync(string jql, int? maxIssues = null)
        {
            return GetIssuesFromJqlAsync(new IssueSearchOptions(jql) { MaxIssuesPerRequest = maxIssues });
        }

        public async Task<IEnumerable<Issue>> GetIssuesFromJqlAsync(IssueSearchOptions options)
        {
            var result = await jira.RestClient.ExecuteRequestAsync(Method.GET, $"rest/api/2/search?maxResults={options.MaxIssuesPerRequest ?? DefaultMaxIssues}&jql=" + Uri.EscapeDataString(options.Jql));
            var names = await FieldNames();
            return result["issues"].Select(i => new Issue(jira, i, names)).ToList();
        }

        /// <summary>
        /// Custom field ids by the names that CustomFields is indexed with.
        /// </summary>
        private async Task<Dictionary<string, string>> FieldNames()
        {
            if (fieldNames == null)
            {
                var fields = await jira.RestClient.ExecuteRequestAsync(Method.GET, "rest/api/2/field");
                fieldNames = fields.Where(f => (bool?)f["custom"] == true).ToDictionary(f => (string)f["name"], f => (string)f["id"]);
            }
            return fieldNames;
        }
    }

    public class ProjectService
    {
        private readonly Jira jira;

        internal ProjectService(Jira jira)
        {
            this.jira = jira;
        }

        public async Task<IEnumerable<Project>> GetProjectsAsync()
        {
            var projects = await jira.RestClient.ExecuteRequestAsync(Method.GET, "rest/api/2/project");
            return projects.Select(p => new Project { Key = (string)p["key"], Name = (string)p["name"] }).ToList();
        }
    }

    public class Project
    {
        public string Key { get; set; }
        public string Name { get; set; }
    }

    public class UserService
    {
        private readonly Jira jira;

        internal UserService(Jira jira)
        {
            this.jira = jira;
        }

        public async Task<IEnumerable<JiraUser>> SearchUsersAsync(string text)
        {
            var users = await jira.RestClient.ExecuteRequestAsync(Method.GET, "rest/api/2/user/search?username=" + Uri.EscapeDataString(text));
            return users.Select(u => new JiraUser { Username = (string)u["name"] }).ToList();
        }
    }

    public class JiraUser
    {
        public string Username { get; set; }
    }
}
