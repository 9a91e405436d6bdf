/*
 * Adds an object to a context chosen from a menu of context names, then saves the model.
 */
using System;
using System.Linq;

namespace roustabout.Groups.Model
{
    class ObjectCreator
    {
        public ObjectCreator()
        {

        }

        internal void New(Add options)
        {
            var model = DataModel.FromDir();

            var context = SuperConsole.Menu("What context wouduld you like to use?", model.Contexts.Select(c => c.ContextName).ToArray());
            // If several contexts share a name, the first match wins; the new object gets the
            // default ID property.
            var mContext = model.Contexts.FirstOrDefault(c => c.ContextName == context);

            var n = SuperConsole.Prompt("Object Name", prop => System.StringHelpers.IsCamelCase(prop));

            mContext.AddObject(new ContextObject(n));


            model.Save();
        }
    }
}
