/*
 * Reports, per developer, the average number of commits made per sprint on the project's sprint
 * issues. ProcessSprint fills each sprint's issue list and returns the commits from all branches,
 * linked to issues by the keys in their subjects. Each sprint then gets a SprintDetail that
 * counts, for each issue's distinct authors, their commits on that issue. The counts are averaged
 * over the sprints in which each developer appears.
 */
using Atlassian.Jira;
using CommandLine;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace roustabout.Groups.Admin
{
    [VerbGroup("admin")]
    [Verb("sprint-commits")]
    public class SprintCommits : Command
    {
        public override async Task<int> Run()
        {
            var jira = JiraHelper.JiraClient();

            var store = RunStore.Instance;

            var projectkey = JiraHelper.GetProjectKey();

            var sprints = await JiraHelper.GetSprints(jira, projectkey, true);
            List<GitCommit> gitissues = await SprintPoints.ProcessSprint(jira, projectkey, sprints);

            var details = new List<SprintDetail>();

            foreach (var sprint in sprints)
            {
                var detail = new SprintDetail(sprint.name);
                foreach (var issue in sprint.Issues)
                {
                    // Commits are linked to an issue through the keys ProcessSprint attached;
                    // commits with no key have null Issues and match no issue.
                    var commits = gitissues.Where(c => c.Issues?.Any(i => i.Key?.Value == issue.Key?.Value) == true);
                    // Distinct author names of the commits linked to this issue.
                    var devs = gitissues.Where(c => c.Issues?.Any(i => i.Key?.Value == issue.Key?.Value) == true)
                        .Select(c => c.Author)
                        .GroupBy(c => c)
                        .Select(g => g.FirstOrDefault())
                        .ToList();

                    int issuePoints = 1;
                    int.TryParse(issue.CustomFields["Story Points"]?.Values[0], out issuePoints);
                    if (devs.Count > 0)
                    {
                        // Points are split evenly: 5 points over two authors credits 2.5 each.
                        detail.AddDevelopers(devs, issuePoints / (double)devs.Count);
                        detail.AddCommits(devs, commits);
                    }
                    // else Ignore the points because it has not be worked on
                }

                details.Add(detail);
            }


            // A developer's value is total commits divided by the number of sprints whose detail
            // lists them, so 4 commits in one sprint and 2 in another averages 3; sprints where
            // they committed nothing on sprint issues do not count. Results print highest first.
            foreach (var dev in details.SelectMany(s => s.DevCommits.Select(d => d.Key)).GroupBy(d => d).Select(g => g.FirstOrDefault()).ToDictionary(c => c, d => details.Sum(s => s.DevCommits.ContainsKey(d) ? s.DevCommits[d] : 0) / (double)details.Count(s => s.DevCommits.ContainsKey(d))).OrderByDescending(d => d.Value))
            {
                SuperConsole.Log(" - " + dev.Key.PadLeft(30) + " : " + Math.Round(dev.Value, 2).ToString().PadLeft(4) + " Commits Per Sprint");
            }





            return 0;
        }

       
    }

    /// <summary>
    /// Per-sprint tallies keyed by commit author name, filled by the loops in Run of SprintCommits
    /// and SprintPoints.
    /// </summary>
    class SprintDetail
    {
        public SprintDetail(string name)
        {
            this.Name = name;
        }

        public string Name { get; set; }



        public Dictionary<string, double> DevPoints { get; set; } = new Dictionary<string, double>();

        public Dictionary<string, int> DevCommits { get; set; } = new Dictionary<string, int>();





        internal void AddDevelopers(List<string> issueDevs, double issuePoints)
        {
            foreach (var dev in issueDevs)
            {
                // The entry is created first because reading a missing key through the indexer in
                // += throws.
                if (!this.DevPoints.ContainsKey(dev))
                {
                    DevPoints[dev] = 0;
                }

                DevPoints[dev] += issuePoints;

            }
        }

        internal void AddCommits(List<string> issueDevs, IEnumerable<GitCommit> issueCommits)
        {
            foreach (var dev in issueDevs)
            {
                if (!this.DevCommits.ContainsKey(dev))
                {
                    DevCommits[dev] = 0;
                }

                // Only this issue's linked commits by this author are added, so a commit naming
                // two sprint issues counts once for each.
                DevCommits[dev] += issueCommits.Count(c => c.Author == dev);

            }
        }
    }
}
