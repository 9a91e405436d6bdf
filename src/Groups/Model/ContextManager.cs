/*
 * Adds one context to the model: it loads model.json, asks for a camel-case name and one of three
 * fixed types, appends the context and saves. Duplicate names are not checked.
 */
using System;

namespace roustabout.Groups.Model
{
    class ContextManager
    {
        public ContextManager()
        {

        }

        internal void New(Add add)
        {
            var model = DataModel.FromDir();
            var propertyName = SuperConsole.Prompt("Context Name", prop => System.StringHelpers.IsCamelCase(prop));
            var propType = SuperConsole.Menu("Context Type", new string[] { "MS-SQL", "MONGO", "ESRI" });

            model.AddContext(new Context(propertyName, propType));

            model.Save();
        }
    }
}
