// Part of the Atlassian.SDK replacement: an issue read from Jira's REST v2 API.
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Atlassian.Jira
{
    /// <summary>
    /// This stub defines only NewRemainingEstimate; Atlassian.SDK also has
    /// AutoAdjustRemainingEstimate and RetainRemainingEstimate.
    /// </summary>
    public enum WorklogStrategy
    {
        NewRemainingEstimate
    }

    /// <summary>
    /// A string compared by value, as issue keys are.
    /// </summary>
    public class ComparableString
    {
        public ComparableString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
        public override bool Equals(object obj) => obj is ComparableString other && other.Value == Value;
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
        public static bool operator ==(ComparableString a, ComparableString b) => a?.Value == b?.Value;
        public static bool operator !=(ComparableString a, ComparableString b) => !(a == b);
    }

    /// <summary>
    /// A status or resolution; ToString gives its name.
    /// </summary>
    public class JiraNamedEntity
    {
        public JiraNamedEntity(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public class CustomFieldValue
    {
        public CustomFieldValue(string[] values)
        {
            Values = values;
        }

        public string[] Values { get; }
    }

    public class CustomFieldValueCollection
    {
        private readonly JToken fields;
        private readonly Dictionary<string, string> ids;

        internal CustomFieldValueCollection(JToken fields, Dictionary<string, string> ids)
        {
            this.fields = fields;
            this.ids = ids;
        }

        /// <summary>
        /// The values of the named custom field, or null when the issue has none.
        /// </summary>
        public CustomFieldValue this[string name]
        {
            get
            {
                var value = ids.TryGetValue(name, out var id) ? fields[id] : null;
                if (value == null || value.Type == JTokenType.Null)
                {
                    return null;
                }
                return new CustomFieldValue(value is JArray array ? array.Select(v => v.ToString()).ToArray() : new[] { value.ToString() });
            }
        }
    }

    public class Issue
    {
        private readonly Jira jira;

        internal Issue(Jira jira, JToken json, Dictionary<string, string> customFieldIds)
        {
            this.jira = jira;
            var fields = json["fields"];
            Key = new ComparableString((string)json["key"]);
            Summary = (string)fields["summary"];
            Status = Named(fields["status"]);
            Resolution = Named(fields["resolution"]);
            ResolutionDate = (DateTime?)fields["resolutiondate"];
            Assignee = (string)fields.SelectToken("assignee.name");
            Labels = fields["labels"]?.ToObject<List<string>>() ?? new List<string>();
            CustomFields = new CustomFieldValueCollection(fields, customFieldIds);
        }

        private static JiraNamedEntity Named(JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? null : new JiraNamedEntity((string)token["name"]);
        }

        public ComparableString Key { get; }
        public string Summary { get; }
        public JiraNamedEntity Status { get; }
        public JiraNamedEntity Resolution { get; }
        public DateTime? ResolutionDate { get; }
        public string Assignee { get; }
        public List<string> Labels { get; }
        public CustomFieldValueCollection CustomFields { get; }

        private string Resource => "rest/api/2/issue/" + Uri.EscapeDataString(Key.Value);

        /// <summary>
        /// Writes the labels back to the issue.
        /// </summary>
        public void SaveChanges()
        {
            // In this stub only the labels are sent; Atlassian.SDK sends every field that was
            // changed on the issue.
            jira.RestClient.ExecuteRequestAsync(Method.PUT, Resource, new { fields = new { labels = Labels } }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Logs the time spent and sets the remaining estimate to newEstimate.
        /// </summary>
        public Task AddWorklogAsync(string timeSpent, WorklogStrategy strategy, string newEstimate)
        {
            // This stub ignores the strategy argument and always sends adjustEstimate=new.
            // Atlassian.SDK chooses the adjustEstimate mode from the strategy.
            return jira.RestClient.ExecuteRequestAsync(Method.POST, $"{Resource}/worklog?adjustEstimate=new&newEstimate={Uri.EscapeDataString(newEstimate)}", new { timeSpent });
        }

        public Task AddCommentAsync(string text)
        {
            return jira.RestClient.ExecuteRequestAsync(Method.POST, Resource + "/comment", new { body = text });
        }

        /// <summary>
        /// Moves the issue through the transition of that name, or the one leading to that status.
        /// </summary>
        public async Task WorkflowTransitionAsync(string name)
        {
            var transitions = await jira.RestClient.ExecuteRequestAsync(Method.GET, Resource + "/transitions");
            var transition = transitions["transitions"].FirstOrDefault(t => (string)t["name"] == name || (string)t["to"]?["name"] == name)
                ?? throw new InvalidOperationException($"No transition '{name}' for issue {Key}");
            await jira.RestClient.ExecuteRequestAsync(Method.POST, Resource + "/transitions", new { transition = new { id = (string)transition["id"] } });
        }
    }
}
