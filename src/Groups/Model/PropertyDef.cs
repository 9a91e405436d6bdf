/*
 * Describes one property of an object: its name, its type, whether it is a key, and free-form
 * attributes.
 */
using System.Collections.Generic;

namespace roustabout.Groups.Model
{
    class PropertyDef
    {
        public PropertyDef(string propertyname, PropertyTypes propertyType, bool isPK = false )
        {
            this.PropertyName = propertyname;
            // The type is stored by enum name, so model.json holds text such as Int rather than a
            // number.
            this.PropertyType = propertyType.ToString();
            this.PK = isPK;
        }

        public string PropertyName { get; set; }
        public string PropertyType { get; set; }
        public bool PK { get; set; }
        
        public Dictionary<string,string> Attributes { get; set; } = new Dictionary<string, string>();
    }
}
