/*
 * Runs an OAuth authorization-code sign-in from the command line. The constructor fixes the client
 * credentials and the local port, and moves both endpoint URLs onto the host of a stored oauth_url
 * when one is set. Login starts an HttpListener on the redirect address, opens the authorize page
 * through Runner and waits for one redirect. It reads the code from that request's query string,
 * then posts the code to the token endpoint with the same redirect URI and returns the access
 * token.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace roustabout.oauth2 {
    /// <summary>
    /// Token holds the access_token field of the token answer, or null when the JSON lacks that
    /// field.
    /// </summary>
    public class OAuthResult {
        public string Token { get; set; }
    }

    /// <summary>
    /// Authorization-code sign-in for a command-line program: the browser is sent to the authorize
    /// page, the code comes back to http://localhost:{port}/ and is traded for an access token.
    /// </summary>
    public class OAuthCli {
        readonly string clientId;
        readonly string clientSecret;
        readonly int port;
        readonly string tokenUrl;
        readonly string authorizeUrl;

        public OAuthCli(string clientId, string clientSecret, int port, string tokenUrl, string authorizeUrl) {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.port = port;
            // A stored oauth_url points both endpoints at another sign-in server.
            var server = SecureLocalStore.GetValueOrDefault("oauth_url", "");
            this.tokenUrl = Rebase(tokenUrl, server);
            this.authorizeUrl = Rebase(authorizeUrl, server);
        }

        /// <summary>
        /// Only the scheme, host and port are taken from server; the path and query stay those of
        /// url. For example, a token URL on host A with path /oauth/token and a server on host B at
        /// port 8080 gives host B, port 8080 and /oauth/token. A server with no explicit port
        /// contributes its scheme's default port, which replaces the port in url.
        /// </summary>
        static string Rebase(string url, string server) {
            if (string.IsNullOrEmpty(server)) {
                return url;
            }
            var target = new Uri(server);
            return new UriBuilder(url) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri.ToString();
        }

        public async Task<OAuthResult> Login() {
            // OAuth requires the token request's redirect_uri to equal the one sent to the
            // authorize page, so both requests use this one value.
            var redirect = $"http://localhost:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(redirect);
            // The listener starts before the browser opens, so the redirect cannot arrive while
            // nothing is listening. HttpListener also requires the prefix to end with a slash.
            listener.Start();
            string code;
            try {
                var query = $"client_id={Uri.EscapeDataString(clientId)}&response_type=code&redirect_uri={Uri.EscapeDataString(redirect)}";
                // The query is joined with & when the authorize URL already has a query, and with
                // ? otherwise. The whole URL is quoted so explorer receives it as a single
                // argument.
                Runner.RunCommand("explorer \"" + authorizeUrl + (authorizeUrl.Contains("?") ? "&" : "?") + query + "\"");
                // Only the first request is served, and it is taken as the redirect whatever its
                // path; a request without a code parameter leaves code null, which is rejected
                // below.
                var context = await listener.GetContextAsync();
                code = context.Request.QueryString["code"];
                var page = Encoding.UTF8.GetBytes("<html><body>Signed in, you can close this window.</body></html>");
                context.Response.ContentType = "text/html";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            } finally {
                // Stopping the listener in finally frees the port even when the wait or the reply
                // throws.
                listener.Stop();
            }
            if (string.IsNullOrEmpty(code)) {
                throw new InvalidOperationException("No authorization code came back");
            }
            using (var client = new HttpClient()) {
                var response = await client.PostAsync(tokenUrl, new FormUrlEncodedContent(new Dictionary<string, string> {
                    ["grant_type"] = "authorization_code",
                    ["code"] = code,
                    ["client_id"] = clientId,
                    ["client_secret"] = clientSecret,
                    ["redirect_uri"] = redirect
                }));
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) {
                    throw new InvalidOperationException($"Token request failed ({(int)response.StatusCode}): {body}");
                }
                return new OAuthResult { Token = (string)JObject.Parse(body)["access_token"] };
            }
        }
    }
}
