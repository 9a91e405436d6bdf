using CommandLine;

namespace roustabout.Groups.Project
{
    /// <summary>
    /// Declares the verb only; there is no Run body here.
    /// </summary>
    [VerbGroup("project")]
    [Verb("open", HelpText = "Open a project with visual studio")]
    public class Open : Command
    {
    }
}
