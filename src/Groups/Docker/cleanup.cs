/*
 * Provides three docker verbs, and each one runs a single PowerShell command whose subexpression
 * lists ids and passes them to docker kill, rm or rmi. Each verb returns 0 whatever docker
 * reports.
 */
using System.Threading.Tasks;
using CommandLine;

namespace roustabout.Groups.Docker
{
    [VerbGroup("docker")]
    [Verb("kill-all", HelpText = "Kill all running containers")]
    public class KillAll : Command
    {
        public override async Task<int> Run()
        {

            // $(...) is a PowerShell subexpression: docker ps -q prints the ids of running
            // containers, which become the arguments to kill.
            var ids = Runner.RunPSCommand("docker kill $(docker ps -q)", true);

            return 0;
        }
    }

    [VerbGroup("docker")]
    [Verb("rm-all", HelpText = "Remove all stopped containers")]
    public class RemoveAllStoppedContainers : Command
    {

        public override async Task<int> Run()
        {

            // -a includes stopped containers. docker rm refuses to remove running containers
            // without -f, so those remain.
            var ids = Runner.RunPSCommand("docker rm $(docker ps -a -q)", true);

            return 0;
        }
    }

    [VerbGroup("docker")]
    [Verb("rmi-all", HelpText = "Remove all images")]
    public class RemoveAllImages : Command
    {

        public override async Task<int> Run()
        {

            var ids = Runner.RunPSCommand("docker rmi $(docker images -q)", true);

            return 0;
        }
    }
}
