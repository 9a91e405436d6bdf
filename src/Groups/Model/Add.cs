/*
 * Handles the model add verb. The positional type name is parsed case-insensitively into a
 * ModelType and passed to the matching creator, which loads, changes and saves model.json. An
 * unknown name makes Enum.Parse throw.
 */
using CommandLine;
using System;
using System.Threading.Tasks;

namespace roustabout.Groups.Model
{
    [VerbGroup("model")]
    [Verb("add")]
    public class Add : Command
    {
        [Value(0)]
        public string Type { get; set; }

        public override async Task<int> Run()
        {
            switch (Enum.Parse<ModelType>(this.Type, true))
            {
                case ModelType.Object:
                    new ObjectCreator().New(this);
                    break;
                case ModelType.Prop:
                    new PropertyManager().New(this);
                    break;
                case ModelType.Context:
                    new ContextManager().New(this);
                    break;
                default:
                    break;
            }
            return 0;
        }
    }
}
