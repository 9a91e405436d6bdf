using System.Collections.Generic;

namespace roustabout.Groups.Admin
{
    /// <summary>
    /// One record of git log with the fields hash, author, email, date, subject and body split on
    /// tabs; a short record (the empty one after the last '|') leaves Author and Subject null.
    /// </summary>
    public class GitCommit
    {
        public GitCommit(string[] fields)
        {
            if (fields.Length > 4)
            {
                this.Author = fields[1];
                this.Subject = fields[4];
            }
        }

        public string Author { get; set; }

        public string Subject { get; set; }

        public List<Atlassian.Jira.Issue> Issues { get; set; }
    }
}
