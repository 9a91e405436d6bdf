using System.Collections.Generic;

namespace roustabout.Groups.Admin
{
    /// <summary>
    /// A sprint as the agile API returns it; Issues is filled by the callers.
    /// </summary>
    public class Sprint
    {
        public int id { get; set; }
        public string name { get; set; }
        public string goal { get; set; }
        public int originBoardId { get; set; }
        public List<Atlassian.Jira.Issue> Issues { get; set; }
    }
}
