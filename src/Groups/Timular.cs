/*
 * Calls the activities endpoint of a REST service through one RestClient, whose base URL and
 * Authorization header are fixed in the constructor. Both public calls pass through Send, which
 * throws on any non-success status and otherwise parses the body as JSON.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace roustabout.Groups
{
    /// <summary>
    /// The Timular API, with the key as Bearer token; the stored timular_url names the server.
    /// </summary>
    public class Timular
    {
        private readonly RestClient client;

        public Timular(string key)
        {
            client = new RestClient(SecureLocalStore.GetValueOrDefault("timular_url", "https://api.timeular.com/api/v3/"));
            client.AddDefaultHeader("Authorization", "Bearer " + key);
        }

        public async Task<List<string>> GetActivities()
        {
            var body = await Send(new RestRequest("activities", Method.GET));
            // Expects a top-level activities array; an activity with no name field yields a null
            // entry in the list.
            return body["activities"].Select(a => (string)a["name"]).ToList();
        }

        public async Task AddActivity(string name)
        {
            var request = new RestRequest("activities", Method.POST);
            // The anonymous object is serialized as a JSON object with a single name property.
            request.AddJsonBody(new { name });
            await Send(request);
        }

        private async Task<JToken> Send(RestRequest request)
        {
            var response = await client.ExecuteAsync(request);
            if (!response.IsSuccessful)
            {
                throw new InvalidOperationException($"Timular answered {(int)response.StatusCode}: {response.Content}");
            }
            // An empty body makes JToken.Parse throw, so a successful answer with no content still
            // ends in an exception here.
            return JToken.Parse(response.Content);
        }
    }
}
