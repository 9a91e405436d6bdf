/*
 * Describes one object of a context: attributes, plus properties that are kept unique by name.
 */
using System.Collections.Generic;
using System.Linq;

namespace roustabout.Groups.Model
{
    class ContextObject
    {
        public string Name { get; set; }

        public List<PropertyDef> Properties { get; set; } = new List<PropertyDef>();

        public Dictionary<string,string> Attributes { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// By default every object starts with an Int property named ID that is not marked as a
        /// key; the ESRI import passes false instead.
        /// </summary>
        public ContextObject(string modelName, bool addkey = true)
        {
            this.Name = modelName;

            if (addkey)
            {
                this.AddProperty(new PropertyDef("ID", PropertyTypes.Int, false));
            }
        }

        /// <summary>
        /// A property with the same name is removed and the new one appended, so a replacement
        /// moves to the end. Example: with ID, A and B, adding A again gives ID, B, A.
        /// </summary>
        internal void AddProperty(PropertyDef propertyDef)
        {
            if (this.Properties.Any(p => p.PropertyName == propertyDef.PropertyName))
            {
                this.Properties.Remove(this.Properties.FirstOrDefault(p => p.PropertyName == propertyDef.PropertyName));
            }

            this.Properties.Add(propertyDef);
        }
    }
}
