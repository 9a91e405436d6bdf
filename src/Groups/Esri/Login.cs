/*
 * Runs an OAuth login against ArcGIS Online with a client id, a client secret, a port number, and
 * the token and authorize endpoints. It then logs the returned access token to the console.
 */
using CommandLine;
using roustabout.oauth2;
using System.Threading.Tasks;

namespace roustabout.Groups.Esri
{
    [VerbGroup("esri")]
    [Verb("agol-login")]
    public class Login : Command
    {
        public override async Task<int> Run()
        {
            var token = await new OAuthCli("YOUR_CLIENT_ID",
                        "YOUR_CLIENT_SECRET",
                        20192,
                        "https://www.arcgis.com/sharing/rest/oauth2/token/",
                        "https://www.arcgis.com/sharing/rest/oauth2/authorize").Login();

            SuperConsole.Log("Access Token = " + token.Token);

            return 0;
        }

    }
}
