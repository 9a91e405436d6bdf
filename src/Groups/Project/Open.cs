using CommandLine;
using System.Threading.Tasks;

namespace roustabout.Groups.Project
{
    /// <summary>
    /// Opens the current folder in Visual Studio.
    /// </summary>
    [VerbGroup("project")]
    [Verb("open", HelpText = "Open a project with visual studio")]
    public class Open : Command
    {
        public override async Task<int> Run()
        {
            Runner.RunCommand("devenv .");
            return 0;
        }
    }
}
