/*
 * Routes the command line to verb classes by group. Reflection over loaded assemblies collects
 * classes carrying VerbGroupAttribute, grouped by name. The first argument selects a group,
 * ignoring case, and the remaining arguments are parsed by CommandLineParser against that group's
 * types. The parsed verb is run and its result becomes the exit code; with no matching group the
 * group names are listed and 1 is returned.
 */
using CommandLine;
using CommandLine.Text;

using System;
using System.Linq;
using System.Reflection;

namespace roustabout
{
    class Program
    {
        static int Main( string[] args )
        {
            // Scans every type of every loaded assembly, so a verb class is found only if its
            // assembly is loaded at this point.
            var grouped = AppDomain.CurrentDomain.GetAssemblies()
                                   .SelectMany( a => a.GetTypes() )
                                   .Where( t => t.GetCustomAttribute<VerbGroupAttribute>() != null )
                                   .GroupBy( t => t.GetCustomAttribute<VerbGroupAttribute>().Group )
                                   .ToArray();
            // For "JIRA login -f" the group jira matches, args becomes login -f, and the parser
            // builds Login with Force set.
            if ( args.Length > 0 && grouped.Any( g => g.Key.ToLower() == args[ 0 ].ToLower() ) )
            {
                var group = grouped.FirstOrDefault( g => g.Key.ToLower() == args[ 0 ].ToLower() );
                args = args.Skip( 1 ).ToArray();
                return Parser.Default.ParseArguments( args, group.ToArray() )
                             .MapResult( options => {
                                 if ( options is Command )
                                 {
                                     // Run is awaited synchronously, so the Task result becomes
                                     // the exit code and exceptions surface here.
                                     return( options as Command ).Run().GetAwaiter().GetResult();
                                 }
                                 else
                                 {
                                     // Other types are run through a public parameterless Run
                                     // method found by reflection; any result that is not an int
                                     // gives exit code 1.
                                     var result = options.GetType().GetMethod( "Run" ).Invoke( options, null );
                                     if ( result is int )
                                     {
                                         return( int )result;
                                     }
                                     else
                                     {
                                         return 1;
                                     }
                                 }
                             }, errs => {
                                 // Parse errors, including help and version requests, end with
                                 // exit code 1; Parser.Default writes the help text for them.
                                 return 1;
                             } );
            }
            // When no group matched, the arguments are parsed as RootOptions, then the group list
            // is printed and 1 is returned whatever the parse result.
            Parser.Default.ParseArguments<RootOptions>( args )
                             .WithParsed<RootOptions>( opts => RunOptionsAndReturnExitCode( opts ) );

            var groups = grouped.Select( g => g.Key );
            SuperConsole.Log( "" );
            SuperConsole.Log( "Available Groups:" );
            SuperConsole.Log( "" );
            foreach ( var g in groups )
            {
                SuperConsole.Log( g );
                SuperConsole.Log( "" );
            }
            return 1;

        }

        static void RunOptionsAndReturnExitCode( RootOptions opts )
        {
            var grouped = AppDomain.CurrentDomain.GetAssemblies()
                               .SelectMany( a => a.GetTypes() )
                               .Where( t => t.GetCustomAttribute<VerbGroupAttribute>() != null )
                               .GroupBy( t => t.GetCustomAttribute<VerbGroupAttribute>().Group )
                               .ToArray();
        }
    }

    public class RootOptions
    {
        [Value( 0, MetaName = "offset", HelpText = "File offset." )]
        public string Offset { get; set; }
    }
}
