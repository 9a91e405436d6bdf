// Replacement for the Anywhere.ArcGIS package (not served by NuGet here): the members roustabout
// calls, reading an ArcGIS REST service over HTTP.
using Anywhere.ArcGIS.Common;
using Anywhere.ArcGIS.Operation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Anywhere.ArcGIS.Common
{
    public interface IEndpoint
    {
        string RelativeUrl { get; }
        string BuildAbsoluteUrl(string rootUrl);
    }

    public class ArcGISServerEndpoint : IEndpoint
    {
        public ArcGISServerEndpoint(string relativeUrl)
        {
            RelativeUrl = relativeUrl.Trim('/');
        }

        public string RelativeUrl { get; }

        public string BuildAbsoluteUrl(string rootUrl)
        {
            return rootUrl.TrimEnd('/') + "/" + RelativeUrl;
        }
    }

    public static class EndpointExtensions
    {
        private const string Services = "rest/services";

        /// <summary>
        /// The service URL up to rest/services, e.g. https://host/arcgis/.
        /// </summary>
        public static string AsRootUrl(this string url)
        {
            return url.Substring(0, ServicesIndex(url));
        }

        /// <summary>
        /// An endpoint whose relative part starts at rest/services.
        /// </summary>
        public static IEndpoint AsAbsoluteEndpoint(this string url)
        {
            return new ArcGISServerEndpoint(url.Substring(ServicesIndex(url)));
        }

        public static IEndpoint AsEndpoint(this string relativeUrl)
        {
            return new ArcGISServerEndpoint(relativeUrl);
        }

        private static int ServicesIndex(string url)
        {
            var index = url.IndexOf(Services, StringComparison.OrdinalIgnoreCase);
            return index >= 0 ? index : throw new ArgumentException("Not an ArcGIS services URL: " + url);
        }
    }
}

namespace Anywhere.ArcGIS.Operation
{
    public class ServiceDescriptionDetails
    {
        public ServiceDescriptionDetails(IEndpoint endpoint)
        {
            Endpoint = endpoint;
        }

        public IEndpoint Endpoint { get; }
    }

    public class LayerInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class ServiceDescriptionDetailsResponse
    {
        public List<LayerInfo> Layers { get; set; } = new List<LayerInfo>();
    }

    public class Field
    {
        public string Name { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// The domain's name, or null.
        /// </summary>
        [JsonIgnore]
        public string Domain => domain?.Name;

        [JsonProperty("domain")]
        private DomainInfo domain { get; set; }

        private class DomainInfo
        {
            public string Name { get; set; }
        }
    }

    public class LayerDescriptionResponse
    {
        public List<Field> Fields { get; set; } = new List<Field>();
    }
}

namespace Anywhere.ArcGIS
{
    public class PortalGateway
    {
        private static readonly HttpClient client = new HttpClient();

        public PortalGateway(string rootUrl)
        {
            RootUrl = rootUrl;
        }

        public string RootUrl { get; }

        public Task<ServiceDescriptionDetailsResponse> DescribeService(IEndpoint endpoint)
        {
            return Get<ServiceDescriptionDetailsResponse>(endpoint);
        }

        public Task<LayerDescriptionResponse> DescribeLayer(IEndpoint endpoint)
        {
            return Get<LayerDescriptionResponse>(endpoint);
        }

        private async Task<T> Get<T>(IEndpoint endpoint)
        {
            var url = endpoint.BuildAbsoluteUrl(RootUrl) + "?f=json";
            var response = await client.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();
            // ArcGIS reports errors in a 200 answer as {"error": {...}}.
            var json = response.IsSuccessStatusCode ? JObject.Parse(body) : null;
            if (json == null || json["error"] != null)
            {
                throw new InvalidOperationException($"{url} answered {(int)response.StatusCode}: {body}");
            }
            return json.ToObject<T>();
        }
    }
}
