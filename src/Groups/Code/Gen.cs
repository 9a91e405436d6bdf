/*
 * Handles the code gen verb by parsing the positional argument as a GeneratorType name, ignoring
 * case, and then running ObjectGenertor's Process. An unknown or missing name makes Enum.Parse
 * throw before any generation starts.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using CommandLine;
using Newtonsoft.Json;
using RestSharp;

namespace roustabout.Groups.Code
{
    [VerbGroup("code")]
    [Verb("gen")]  
    public class Gen: Command
    {
        [Value(0)]
        public string Type { get; set; }

        public override async Task<int> Run()
        {
            var sctype = Enum.Parse<GeneratorType>(Type, true);

            new ObjectGenertor().Process();

            return 0;
        }


}
}
