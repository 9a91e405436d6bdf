/*
 * Turns a repository clone URL into its Bitbucket web or API 2.0 URL from the last two path
 * segments; for example owner/app.git yields owner/app.
 */
using System;

namespace roustabout.Groups {
    public class BitBucketHelper {
        public static string BitBucketAPIUrlFromRepo(string repo) {
            // Removes a trailing ".git".
            repo = repo.EndsWith(".git") ? repo.Substring(0, repo.Length - 4) : repo;
            // Fewer than two slash-separated segments makes the index lookups throw.
            var ele = repo.Split('/');
            return $"https://bitbucket.org/api/2.0/repositories/{ele[ele.Length - 2]}/{ele[ele.Length - 1]}";
        }
        public static string BitBucketUrlFromRepo(string repo) {
            repo = repo.EndsWith(".git") ? repo.Substring(0, repo.Length - 4) : repo;
            var ele = repo.Split('/');
            return $"https://bitbucket.org/{ele[ele.Length - 2]}/{ele[ele.Length - 1]}";
        }
    }
}
