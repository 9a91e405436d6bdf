/*
 * Drives the command-line tool through `Cli` and checks its exit codes, printed output and the
 * files it leaves behind, one group of commands per test. The tests cover the group listing,
 * `model` editing, code generation, project creation and the `docker` commands. Each test builds
 * its own `Cli` in a `using`, so nothing carries over between tests. For the code generation test,
 * `CompileErrors` compiles the generated classes in memory to prove they are valid C#.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace roustabout.Tests;

public class LocalJobTests
{
    /// <summary>
    /// Compiles the C# files below a folder and returns the compiler's errors.
    /// </summary>
    public static string[] CompileErrors(string dir)
    {
        // Every `.cs` file at any depth under `dir` goes into one compilation, so the files may
        // refer to each other.
        var trees = Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories).Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f)));
        // The runtime lists its platform assemblies in this value, separated by the path
        // separator, and referencing all of them lets generated code resolve framework types such
        // as `System.Guid` and `System.DateTime`.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).Select(p => MetadataReference.CreateFromFile(p));
        // Building a library means the generated classes need no entry point.
        var compilation = CSharpCompilation.Create("generated", trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        // Only errors count, so warnings in generated code don't fail the test.
        return compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.ToString()).ToArray();
    }

    [Fact]
    public void NoGroupPrintsTheGroupsAndFails()
    {
        using var cli = new Cli();
        var (code, output) = cli.Run("");
        Assert.Equal(1, code);
        Assert.Contains("Available Groups:", output);
        foreach (var group in new[] { "jira", "work", "git", "admin", "time", "esri", "model", "code", "docker", "project" })
        {
            // Wrapping the name in newlines requires it to stand alone on its own line, not merely
            // appear inside a longer word.
            Assert.Contains("\n" + group + "\n", output);
        }
    }

    [Fact]
    public void ModelInitWritesOnceThenRefuses()
    {
        using var cli = new Cli();
        Assert.Equal(0, cli.Run("", "model", "init").Code);
        // A fresh `model init` writes `model.json` with an empty `Contexts` array.
        Assert.Empty(cli.Read("model.json")["Contexts"].AsArray());
        var (code, output) = cli.Run("", "model", "init");
        Assert.Equal(1, code);
        Assert.Contains("model exists", output);
    }

    [Fact]
    public void ModelAddAsksAgainUntilAnswersAreValid()
    {
        using var cli = new Cli();
        cli.Run("", "model", "init");
        // Not camel case, then a menu number out of range, before the valid answers.
        var (code, output) = cli.Run("Sales\nsales\n7\n2\n", "model", "add", "context");
        Assert.Equal(0, code);
        Assert.Contains("'Sales' is not valid", output);
        Assert.Contains("Choose a number from 1 to 3", output);
        // With one context present, the answer 1 selects it and `customer` names the new object.
        Assert.Equal(0, cli.Run("1\ncustomer\n", "model", "add", "object").Code);
        // The answer 1 picks the first object, `first_name` is rejected, `firstName` is accepted,
        // and 2 picks `String` from the type menu.
        Assert.Equal(0, cli.Run("1\nfirst_name\nfirstName\n2\n", "model", "add", "prop").Code);

        var context = cli.Read("model.json")["Contexts"][0];
        Assert.Equal("sales", (string)context["ContextName"]);
        Assert.Equal("MONGO", (string)context["ContextType"]);
        var obj = context["Objects"].AsArray().Single();
        Assert.Equal("customer", (string)obj["Name"]);
        // `ID:Int` comes before the added property, so adding an object also gives it an `ID` of
        // type `Int`.
        Assert.Equal(new[] { "ID:Int", "firstName:String" }, obj["Properties"].AsArray().Select(p => $"{p["PropertyName"]}:{p["PropertyType"]}"));
    }

    [Fact]
    public void CodeGenWritesAValidClassPerObject()
    {
        using var cli = new Cli();
        cli.Run("", "model", "init");
        cli.Run("sales\n1\n", "model", "add", "context");
        cli.Run("1\ncustomer\n", "model", "add", "object");
        cli.Run("1\norder\n", "model", "add", "object");
        // The type menu numbers are 1-based positions in this array, so `i + 1` selects
        // `types[i]`; for example, i = 2 answers 3 and adds `fieldBinary` of type `Binary`.
        var types = new[] { "Double", "String", "Binary", "Guid", "Bool", "Date", "Timestamp", "Int", "Long", "Geo" };
        for (int i = 0; i < types.Length; i++)
        {
            // Each property goes to the first object, `customer`, so `order` stays without added
            // properties.
            cli.Run($"1\nfield{types[i]}\n{i + 1}\n", "model", "add", "prop");
        }

        Assert.Equal(0, cli.Run("", "code", "gen", "objects").Code);

        // One file is written per object, in a folder named after the context, and sorting makes
        // the check independent of directory order.
        Assert.Equal(new[] { "customer.cs", "order.cs" }, Directory.GetFiles(Path.Combine(cli.Work, "sales")).Select(Path.GetFileName).Order());
        var customer = File.ReadAllText(Path.Combine(cli.Work, "sales", "customer.cs"));
        Assert.Contains("namespace sales", customer);
        // `Date` and `Timestamp` both map to `System.DateTime`, `Geo` maps to `string` and
        // `Binary` maps to `byte[]`.
        foreach (var property in new[] { "int ID", "double fieldDouble", "string fieldString", "byte[] fieldBinary", "System.Guid fieldGuid", "bool fieldBool",
            "System.DateTime fieldDate", "System.DateTime fieldTimestamp", "int fieldInt", "long fieldLong", "string fieldGeo" })
        {
            // Removing carriage returns makes the check work with either line ending, and the
            // trailing newline requires the declaration to end its line.
            Assert.Contains("public " + property + "\n", customer.Replace("\r", ""));
        }
        Assert.Empty(CompileErrors(Path.Combine(cli.Work, "sales")));
    }

    [Fact]
    public void ProjectNewAndOpen()
    {
        using var cli = new Cli();
        Assert.Equal(0, cli.Run("", "project", "new", "console").Code);
        Assert.True(File.Exists(Path.Combine(cli.Work, "work.csproj")));
        Assert.True(File.Exists(Path.Combine(cli.Work, "Program.cs")));

        var (code, output) = cli.Run("", "project", "open");
        Assert.Equal(0, code);
        // The test checks only the printed line naming the working folder.
        Assert.Contains("devenv: opening " + cli.Work, output);
    }

    [Fact]
    public void ProjectNewRefusesAShellType()
    {
        using var cli = new Cli();
        // The type carries a `;` and a second command, which must be rejected before anything
        // runs.
        var (code, output) = cli.Run("", "project", "new", "console;touch x");
        Assert.Equal(1, code);
        Assert.Contains("Invalid project type", output);
        // The absence of `x` shows the appended command never ran.
        Assert.False(File.Exists(Path.Combine(cli.Work, "x")));
    }

    [Fact]
    public void DockerKillRemoveAndRemoveImages()
    {
        using var cli = new Cli();
        var state = Path.Combine(cli.Dir, "docker.state");
        // The `docker` commands read and rewrite this state file, one line per container with its
        // name and status, and one line per image.
        cli.Env["DOCKER_STUB_STATE"] = state;
        File.WriteAllText(state, "container web running\ncontainer old exited\ncontainer db running\nimage nginx\nimage redis\n");

        Assert.Equal(0, cli.Run("", "docker", "kill-all").Code);
        // `kill-all` marks only the running containers as exited and leaves the images alone.
        Assert.Equal("container web exited\ncontainer old exited\ncontainer db exited\nimage nginx\nimage redis\n", File.ReadAllText(state));
        Assert.Equal(0, cli.Run("", "docker", "rm-all").Code);
        // `rm-all` removes every container, whether exited before or just killed.
        Assert.Equal("image nginx\nimage redis\n", File.ReadAllText(state));
        Assert.Equal(0, cli.Run("", "docker", "rmi-all").Code);
        Assert.Equal("", File.ReadAllText(state));
    }
}
