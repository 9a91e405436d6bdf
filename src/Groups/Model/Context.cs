/*
 * Holds one context in model.json: a name, a type string, its objects and free-form attributes,
 * serialized by DataModel through Json.NET.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace roustabout.Groups.Model
{
    class Context
    {
        public string ContextName { get; set; }
        public string ContextType { get; set; }

        /// <summary>
        /// Json.NET rebuilds a Context through this constructor, matching the parameter names to
        /// the properties.
        /// </summary>
        public Context(string contextName, string contextType)
        {
            this.ContextName = contextName;
            this.ContextType = contextType;
        }

        public List<ContextObject> Objects { get; set; } = new List<ContextObject>();

        public Dictionary<string,string> Attributes { get; set; } = new Dictionary<string, string>();
        

        internal void AddObject(ContextObject contextObject)
        {
            this.Objects.Add(contextObject);
        }
    }
}
