/*
 * Imports an ArcGIS service's layers and fields into the model in memory; the caller saves the
 * result. Process describes the service, then finds or creates a context keyed by the service's
 * absolute URL. It then describes each layer and merges the layer's fields into one object per
 * layer name, with MapEsriType turning field type names into PropertyTypes. Running it again on
 * the same URL updates the same context and objects instead of adding copies.
 */
using Anywhere.ArcGIS;
using Anywhere.ArcGIS.Common;
using Anywhere.ArcGIS.Operation;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace roustabout.Groups.Model
{
    class EsriScraper
    {
        private string url;

        public string ContextName { get; }

        public EsriScraper(string url, string contextName)
        {
            this.url = url;

            this.ContextName = contextName;
        }

        public async Task Process(DataModel model)
        {
            var endpoint = this.url.AsAbsoluteEndpoint();

            var listservicerequest = new ServiceDescriptionDetails(endpoint);

            var gateway = new PortalGateway(url.AsRootUrl());

            var serv = await gateway.DescribeService(endpoint);

            var context = new Context(this.ContextName, "ESRI");

            // A context that already holds this ServiceUrl is reused and keeps its stored name, so
            // the name given this time goes unused. Otherwise the new ESRI context is tagged with
            // the URL and added to the model.
            if (model.Contexts.Any(c => c.Attributes.ContainsKey("ServiceUrl") && c.Attributes["ServiceUrl"] == endpoint.BuildAbsoluteUrl(gateway.RootUrl)))
            {
                context = model.Contexts.FirstOrDefault(c => c.Attributes.ContainsKey("ServiceUrl") && c.Attributes["ServiceUrl"] == endpoint.BuildAbsoluteUrl(gateway.RootUrl));
            }
            else
            {
                context.Attributes["ServiceUrl"] = endpoint.BuildAbsoluteUrl(gateway.RootUrl);
                model.AddContext(context);
            }
            

            foreach (var layer in serv.Layers)
            {
                // Each layer is described at the service's relative URL followed by a slash and
                // the layer's numeric id, for example /0 for layer 0.
                var recs = await gateway.DescribeLayer((endpoint.RelativeUrl + "/" + layer.Id).AsEndpoint());
                // Layer objects get no ID property; their keys come from OID fields instead, and
                // an existing object with the layer's name is updated in place.
                var obj = new ContextObject(layer.Name, false);
                if (context.Objects.Any(o => o.Name == layer.Name))
                {
                    obj = context.Objects.FirstOrDefault(o => o.Name == layer.Name);
                }
                obj.Attributes["LayerID"] = layer.Id.ToString();

                foreach (var field in recs.Fields)
                {
                    // A field already present by name is replaced, so a rerun picks up changed
                    // types and domains.
                    var prop = new PropertyDef(field.Name, this.MapEsriType(field.Type), field.Type == "esriFieldTypeOID");
                    prop.Attributes["Domain"] = field.Domain;
                    obj.AddProperty(prop);
                }

                // A layer that already existed keeps its one place in the list.
                if (!context.Objects.Contains(obj))
                    context.AddObject(obj);
            }
        }

        /// <summary>
        /// GlobalID and GUID map to Guid; Single and Double to Double; Integer, SmallInteger and
        /// OID to Int; Blob and Raster to Binary; String and XML to String.
        /// </summary>
        private PropertyTypes MapEsriType(string type)
        {
            // A type name not in EsriTypes (matched case-sensitively) falls to default.
            switch (Enum.TryParse(type, out EsriTypes esriType) ? esriType : (EsriTypes?)null)
            {
                case EsriTypes.esriFieldTypeBlob:
                    return PropertyTypes.Binary;
                case EsriTypes.esriFieldTypeDate:
                    return PropertyTypes.Date;
                case EsriTypes.esriFieldTypeDouble:
                    return PropertyTypes.Double;
                case EsriTypes.esriFieldTypeGeometry:
                    return PropertyTypes.Geo;
                case EsriTypes.esriFieldTypeGlobalID:
                    return PropertyTypes.Guid;
                case EsriTypes.esriFieldTypeGUID:
                    return PropertyTypes.Guid;
                case EsriTypes.esriFieldTypeInteger:
                    return PropertyTypes.Int;
                case EsriTypes.esriFieldTypeOID:
                    return PropertyTypes.Int;
                case EsriTypes.esriFieldTypeRaster:
                    return PropertyTypes.Binary;
                case EsriTypes.esriFieldTypeSingle:
                    return PropertyTypes.Double;
                case EsriTypes.esriFieldTypeSmallInteger:
                    return PropertyTypes.Int;
                case EsriTypes.esriFieldTypeString:
                    return PropertyTypes.String;
                case EsriTypes.esriFieldTypeXML:
                    return PropertyTypes.String;
                default:
                    return PropertyTypes.String;
                    
            }
        }
    }
}
