/*
 * Creates an empty model.json in the current directory and refuses with exit code 1 if one already
 * exists. The file holds only an empty Contexts list, unindented, ready for DataModel.FromDir.
 */
using CommandLine;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;

namespace roustabout.Groups.Model
{
    [VerbGroup("model")]
    [Verb("init")]
    public class Init : Command
    {
        public async override Task<int> Run()
        {
            SuperConsole.Log("Creating model.json");
            if (File.Exists("model.json"))
            {
                SuperConsole.Log("model exists");
                return 1;
            }
            var model = new DataModel();

            File.WriteAllText("model.json", JsonConvert.SerializeObject(model));

            return 0;
        }
    }
}
