/*
 * The jira new-login verb: with -f it clears the stored OAuth token, then builds a basic-auth Jira
 * client from stored values and returns 0.
 */
using Atlassian.Jira;
using CommandLine;
using Newtonsoft.Json;
using roustabout.oauth2;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace roustabout.Groups {
    [VerbGroup("jira")]
    [Verb("new-login", HelpText = "Login to JIRA")]
    public class OAuthLogin : Command {
        [Option('f', Default = false, HelpText = "Force Login")]
        public bool Force { get; set; }
        public override async Task<int> Run() {
            if (Force) {
                SecureLocalStore.StoreValue("jira_token", "");
            }
            // The client is discarded; no request is made through it here.
            JiraHelper.JiraClient();
            return 0;
        }
    }
}
