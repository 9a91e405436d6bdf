/*
 * The jira login verb opens the API token page, prompts for any missing user name, API token or
 * Jira URL, stores each one, then checks them by listing projects.
 */
using Atlassian.Jira;
using CommandLine;
using Newtonsoft.Json;
using roustabout.oauth2;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace roustabout.Groups {
    [VerbGroup("jira")]

    [Verb("login", HelpText = "Login to JIRA")]
    public class Login : Command {
        [Option('f', Default = false, HelpText = "Force Login")]
        public bool Force { get; set; }
        public override async Task<int> Run() {
            SecureLocalStore.Init();
            // Runs explorer through cmd.exe via Runner, which opens the token page in the default
            // browser on Windows.
            Runner.RunCommand("explorer \"https://id.atlassian.com/manage/api-tokens\"", true);
            var user = SecureLocalStore.GetValueOrDefault("jira_user", "");
            var pass = SecureLocalStore.GetValueOrDefault("jira_pass", "");
            var url = SecureLocalStore.GetValueOrDefault("jira_url", "");
            SuperConsole.Log("Please create an API token to use for jira login on the browser window that was opened.");
            // Each value is prompted for separately, so only missing ones are asked for; Force
            // asks for all three.
            if (string.IsNullOrEmpty(user) || Force) {
                user = SuperConsole.Prompt("User: ");
                SecureLocalStore.StoreValue("jira_user", user);
            }
            if (string.IsNullOrEmpty(pass) || Force) {
                // The token is read with SecurePrompt and stored as jira_pass, which JiraClient
                // later uses as the password.
                pass = SuperConsole.SecurePrompt("API Token: ");
                SecureLocalStore.StoreValue("jira_pass", pass);
            }
            if (string.IsNullOrEmpty(url) || Force) {
                url = SuperConsole.Prompt("JIRA Url: ");
                SecureLocalStore.StoreValue("jira_url", url);
            }
            try {
                var jira = Jira.CreateRestClient(url, user, pass);
                // Listing projects serves only as a credential check; any exception counts as a
                // failed login.
                await jira.Projects.GetProjectsAsync();
                SuperConsole.Log("Successfully logged in to JIRA");
            } catch(Exception e) {
                SuperConsole.Log("Rerun command to try again");
                SuperConsole.LogAll(e.Message);
                // All three values are cleared so the next run prompts for everything again, and
                // exit code 1 is returned.
                SecureLocalStore.StoreValue("jira_user", "");
                SecureLocalStore.StoreValue("jira_pass", "");
                SecureLocalStore.StoreValue("jira_url", "");
                return 1;
            }
            return 0;
        }
    }
}
