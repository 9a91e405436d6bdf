/*
 * Handles the project new verb, which runs dotnet new with the given template name, react by
 * default.
 */
using CommandLine;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace roustabout.Groups.Project
{
    [VerbGroup("project")]
    [Verb("new", HelpText = "Create a new React Website Project")]
    public class New : Command
    {
        [Value(0, Default="react", Required = false, HelpText = "dotnet project type")]
        public string Type { get; set; }
        public override async Task<int> Run()
        {
            // A given name must start with a letter, digit or underscore and contain only those
            // plus dots and hyphens, so it stays a single argument. Names like react or console
            // pass; anything with a space or a quote is refused with exit code 1.
            if (!string.IsNullOrEmpty(this.Type) && !Regex.IsMatch(this.Type, @"^[A-Za-z0-9_][A-Za-z0-9._\-]*$"))
            {
                SuperConsole.Log("Invalid project type: " + this.Type);
                return 1;
            }
            Runner.RunCommand($"dotnet new {this.Type}");
            return 0;
        }
    }
}
