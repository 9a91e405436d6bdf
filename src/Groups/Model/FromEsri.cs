/*
 * Handles the model from-esri verb. It takes the context name from -n or a prompt, loads
 * model.json, scrapes the given URL into the model and saves. Because the model is loaded first, a
 * missing model.json fails before any network call, and a failed scrape leaves the file unchanged.
 */
using CommandLine;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace roustabout.Groups.Model
{
    [VerbGroup("model")]
    [Verb("from-esri")]
    public class FromEsri : Command
    {
        [Value(0, Required = true)]
        public string Url { get; set; }

        [Option('n')]
        public string Name { get; set; }

        public async override Task<int> Run()
        {
            var contextName = string.Empty;
            if (!string.IsNullOrEmpty(Name))
            {
                contextName = Name;
            }
            else
            {
                contextName = SuperConsole.Prompt("Esri Context Name");
            }

            var es = new EsriScraper(this.Url, contextName);

            var model = DataModel.FromDir();

            await es.Process(model);


            model.Save();

            return 0;
        }
    }
}
