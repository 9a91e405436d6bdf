/*
 * Adds a property to an object chosen from every object in every context, then saves model.json.
 */
using System;
using System.Linq;

namespace roustabout.Groups.Model
{
    class PropertyManager
    {
        public PropertyManager()
        {

        }

        internal void New(Add add)
        {
            var model = DataModel.FromDir();
            var objectName = SuperConsole.Menu("Object to add property to?",model.Contexts.SelectMany(c=>c.Objects).Select(ob=>ob.Name).ToArray());
            // Objects are matched by name alone, so when two contexts share an object name, the
            // first one found gets the property.
            var prop = model.Contexts.SelectMany(c => c.Objects).FirstOrDefault(o => o.Name == objectName);
            var propertyName = SuperConsole.Prompt("Property Name", p => System.StringHelpers.IsCamelCase(p));
            // The menu lists the PropertyTypes names, and the choice is parsed back into the enum;
            // an existing property with the same name is replaced.
            var propType = (PropertyTypes)Enum.Parse(typeof(PropertyTypes), SuperConsole.Menu("Property type", Enum.GetNames(typeof(PropertyTypes))));

            prop.AddProperty(new PropertyDef(propertyName, propType));

            model.Save();
        }
    }
}
