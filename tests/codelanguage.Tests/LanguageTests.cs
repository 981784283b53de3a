/*
 * Runs DM programs through Interpreter.Compile and Execute and checks the printed lines. The tests
 * cover one language area each, plus compile errors, builtin output routing and stopping a run.
 * Every program compiles against BaseDir with main.dm as its file name, and Fresh resets the
 * static TypeRegistry first. Run strips carriage returns and trailing newlines before splitting,
 * so each expected array lists exactly what the program printed.
 */
using Xunit;

namespace codelanguage.Tests;

// DM programs through the language core (preprocessor, lexer, parser, semantic checks, interpreter):
// Interpreter.Compile + Execute, checking what the program prints.
public class LanguageTests
{
    /// <summary>
    /// The base directory for compiling and for resolving includes. The first test keys its
    /// included file by a path inside it.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(Path.GetTempPath(), "craft-language-tests");

    // TypeRegistry is static: each program starts from the standard types only.
    private static Interpreter Fresh()
    {
        TypeRegistry.Reset();
        return new Interpreter();
    }

    /// <summary>
    /// Carriage returns are removed, so every source is handled with '\n' line endings whatever its
    /// origin.
    /// </summary>
    private static InterpreterResult Compile(Interpreter interpreter, string source, IReadOnlyDictionary<string, string>? files = null) =>
        interpreter.Compile(source.Replace("\r", ""), BaseDir, files, "main.dm");

    private static async Task<string[]> Run(string source)
    {
        var interpreter = Fresh();
        var compiled = Compile(interpreter, source);
        Assert.True(compiled.Success, compiled.Output);
        return (await interpreter.Execute()).Replace("\r", "").TrimEnd('\n').Split('\n');
    }

    [Fact]
    public async Task IncludedFileDefinesAndProcsRun()
    {
        var interpreter = Fresh();
        var printed = new List<string>();
        // OutputCallback receives each printed line as well as the returned output, and the test
        // checks both.
        interpreter.OutputCallback = printed.Add;
        var files = new Dictionary<string, string> { [Path.Combine(BaseDir, "util.dm")] = "#define BONUS 10\nproc/greet(who, mark = \"!\")\n    return \"Hello [who][mark] [BONUS + 1]\"\n" };
        // BONUS from the included file is visible to #ifdef in main.dm. TOTAL expands through
        // BONUS to 10, and ONE() adds 1 to make 11. SUB(b,a) becomes b-a, so 3-10 gives -7.
        // greet's default mark fills in when one argument is passed.
        var compiled = Compile(interpreter, "#include \"util.dm\"\n#ifdef BONUS\nworld << greet(\"Ada\")\n#endif\nworld << greet(\"Bob\", \"?\")\n" +
            "#define TOTAL BONUS\n#define SUB(a,b) a-b\n#define ONE() 1\nvar/a = 10\nvar/b = 3\nworld << TOTAL + ONE()\nworld << SUB(b,a)\n", files);
        Assert.True(compiled.Success, compiled.Output);
        var output = await interpreter.Execute();
        Assert.Equal("Hello Ada! 11\nHello Bob? 11\n11\n-7", output.Replace("\r", "").TrimEnd('\n'));
        Assert.Equal(new[] { "Hello Ada! 11", "Hello Bob? 11", "11", "-7" }, printed);
    }

    // New(), init(), ..(), .() and the guest mob's New() see the object's own vars;
    // a method call keeps the caller's proc for a '.' later in the same statement; a bare type line ends with its line.
    [Fact]
    public async Task TypesInheritanceAndObjectProcs()
    {
        var lines = await Run("""
            obj/shape
                var/sides = 0
                var/title = "shape"
                New(n)
                    sides = n
                    world << "new [title] [sides]"
                init()
                    world << "init [sides]"
                proc/describe()
                    return "[title] with [sides]"
                proc/countdown(n)
                    if(n <= 0)
                        return title
                    return src.describe() && .(n - 1)
            obj/shape/square
                title = "square"
                describe()
                    return "a " + ..()
                proc
                    corners()
                        return sides
            obj/rock
            obj/rock/var/weight = 3
            turf/lava/Entered(O)
                return 1

            /mob/proc/shout()
                return "hey"
            mob
                var/greeting = "hi"
                New()
                    world << "guest says [greeting] [wave()] [shout()]"
                verb
                    wave()
                        return "o/"
            var/obj/shape/square/q = new /obj/shape/square(4)
            world << q.describe()
            world << "[istype(q, /obj/shape)][istype(new /turf/lava(), /turf)]"
            world << q.countdown(2)
            world << q.corners()
            proc
                twice(n)
                    return n * 2
            world << twice(21)
            var/obj/rock/r = new(locate(1,1,1), 9, 8)
            world << "[r.weight] [r.y] [r.z]"
            """);
        // Both istype results are 1 and print side by side as 11. countdown(2) passes through .()
        // until n is 0 and returns title. The guest line comes last, so the mob's New runs after
        // the top-level statements.
        Assert.Equal(new[] { "new square 4", "init 4", "a square with 4", "11", "square", "4", "42", "3 1 1", "guest says hi o/ hey" }, lines);
        Assert.True(TypeRegistry.Get("/mob")!.Verbs.ContainsKey("wave") && TypeRegistry.Get("/mob/verb") == null); // proc/verb blocks make no type
    }

    // for(var/i to N) counts numbers from 1, a continue in a switch goes on with the loop; a bare 'name:' label opening a block (and 'label: name'); a body on the header's line; a '}' ending a body line.
    [Fact]
    public async Task ListsLoopsAndSwitch()
    {
        // Trace: skipping "b" gives "ac". For i=1 the loop adds 1+isnum(1)=2, i=2 continues, and
        // i=3 adds 4. j takes 10, 6 and 2 for three dashes. k rises to 3, and the do-while takes
        // it to 1; then k gets +10 to make 11, and +7 three times reaches 32.
        var lines = await Run("""
            var/list/L = list("a", "b")
            L += "c"
            var/list/ages = list("ann" = 30, "bo" = 4)
            var/who = "bo"
            world << "[L.len] [L[2]] [ages[who]]"
            var/s = ""
            for(var/x in L)
                if(x == "b")
                    continue
                s += x
            for(var/i to 3)
                switch(i)
                    if(2)
                        continue
                s += "[i + isnum(i)]"
            for(var/j = 10; j > 0; j -= 4)
                s += "-"
            var/k = 0
            while(1)
                k++
                if(k >= 3)
                    break
            do
                k--
            while(k > 1)
            world << "[s] [k]"
            if(k == 1) world << "then [k]"
            else world << "no"
            if(k > 1) world << "no"
            else k += 10
            while(k < 30) k += 7
            for(var/m in L) s = m
            world << "[k] [s]"
            proc/kind(v)
                switch(v)
                    if(1)
                        return "one"
                    if(2, 3)
                        return "few"
                    else
                        return "many"
            world << kind(1) + kind(3) + kind(9)
            var/count = 0
            proc/jump()
                again:
                count++
                if(count < 3)
                    goto again
                label: done
                return count
            world << jump()
            proc/braced() {
                    world << "braced" }
            braced()
            """);
        Assert.Equal(new[] { "3 b 4", "ac24--- 1", "then 1", "32 c", "onefewmany", "3", "braced" }, lines);
    }

    // a return inside catch; thrown values and runtime errors (an index of null) reach catch; an uncaught throw
    // ends the run with its message.
    [Fact]
    public async Task TryCatchAndThrow()
    {
        // safe("boom") returns from inside catch, so nothing is printed after it. safe(0) prints
        // both lines. Indexing an unset list yields the runtime message as the caught value. The
        // final throw ends the run with the "runtime error:" prefix, and the line after it never
        // prints.
        var lines = await Run("""
            proc/safe(v)
                try
                    if(v)
                        throw v
                    world << "no throw"
                catch(e)
                    return "caught [e]"
                return "finished"
            world << safe("boom")
            world << safe(0)
            try
                var/list/L = null
                L.Add(1)
            catch(var/err)
                world << "runtime caught"
            try
                var/list/M
                world << M[1]
            catch(var/err2)
                world << err2
            throw "fatal"
            world << "unreachable"
            """);
        Assert.Equal(new[] { "caught boom", "no throw", "finished", "runtime caught", "Cannot index a non-list value.", "runtime error: fatal" }, lines);
    }

    // "[L[k]]" embeds an index (and "[L["x"]]" a quoted key; "\[" stays text); && and & mix; && / || short-circuit and yield the deciding operand;
    // directive words are plain names outside '#'.
    [Fact]
    public async Task StringEmbeddingAndOperators()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // A locale with a decimal comma checks that numbers print and parse with '.' whatever the
        // current culture. The culture is restored in finally.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"); // a decimal comma locale
        string[] lines;
        try
        {
            lines = await Run("""
            var/list/L = list("x" = "ex", "y" = "why")
            var/k = "y"
            var/error = 2
            var/define = 3
            world << "[L[k]]/[error * define] [L["x"]] \[1,2\]"
            proc/loud()
                world << "evaluated"
                return 1
            var/name = null || "guest"
            var/none = 0 && loud()
            world << "[name] [none] [1 || loud()] [5 && 7]"
            if(error && define & 1)
                world << "mixed"
            world << "[1.5] [text2num("[2.5]") * 2]"
            """);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        // error*define gives 6. null || "guest" yields guest, and 0 && loud() yields 0 without
        // calling loud, so "evaluated" never prints. 5 && 7 yields 7, and text2num("2.5")*2 gives
        // 5.
        Assert.Equal(new[] { "why/6 ex [1,2]", "guest 0 1 7", "mixed", "1.5 5" }, lines);
    }

    [Fact]
    public void SyntaxErrorReportsLineAndColumn()
    {
        var result = Compile(Fresh(), "proc/ok()\n    return 1\nworld << (1 + )\n");
        Assert.False(result.Success);
        var error = Assert.Single(result.ParseErrors);
        Assert.Equal((3, 15), (error.Line, error.Column));
        Assert.Contains("main.dm:3,15", result.Output);
    }

    /// <summary>
    /// Each case either compiles, with words null, or gives exactly one error with the expected
    /// words and line. In the second case only the continue after the while is flagged, and the
    /// last case uses break, goto and a parent type correctly.
    /// </summary>
    [Theory]
    [InlineData("proc/f()\n    break\n", "outside of a loop", 2)]
    [InlineData("proc/f()\n    while(1)\n        break\n    continue\n", "outside of a loop", 4)]
    [InlineData("obj/a : /obj/missing { var/x = 1 }\n", "Unknown parent type", 1)]
    [InlineData("var/o = new /obj/missing()\n", "Unknown type", 1)]
    [InlineData("proc/f()\n    return 1\nproc/f()\n    return 2\n", "already defined", 3)]
    [InlineData("proc/f(a, b, a)\n    return a\n", "Duplicate parameter", 1)]
    [InlineData("proc/f()\n    goto nowhere\n", "goto target", 2)]
    [InlineData("obj/a : /obj { var/x = 1 }\nproc/g(a)\n    while(a)\n        break\n    goto done\n    done:\n    return new /obj/a()\n", null, 0)]
    public void SemanticErrors(string source, string? words, int line)
    {
        var result = Compile(Fresh(), source);
        Assert.Equal(words == null, result.Success);
        if (words == null) return;
        var error = Assert.Single(result.ParseErrors);
        Assert.Contains(words, error.ErrorMessage);
        Assert.Equal(line, error.Line);
    }

    // an interpreter built and compiled in another async flow keeps its builtin output; a lambda
    // comparator runs on this interpreter; stat() lands in the panels the Seeker reads.
    [Fact]
    public async Task BuiltinsUseTheRunningInterpreter()
    {
        // The interpreter is created and compiled inside Task.Run and executed here in another
        // async flow, and its output still reaches the returned string.
        var interpreter = await Task.Run(() =>
        {
            var built = Fresh();
            Assert.True(Compile(built, """
                var/list/L = list(3, 1, 2)
                var/sep = ""
                output("sorted " + jointext(L.sort((a, b) => a - b), sep))
                stat("Status", "Score", 42)
                """).Success);
            return built;
        });
        var output = await interpreter.Execute();
        Assert.Contains("sorted 123", output);
        // stat puts a tab-separated name and value into the panels that BuiltinProcs returns.
        Assert.Contains(BuiltinProcs.GetStatPanels(), panel => panel.Contains("Score\t42"));
    }

    [Fact]
    public async Task RequestStopEndsARunAndPrepareReadiesTheNextProgram()
    {
        var interpreter = Fresh();
        // An endless loop, so only RequestStop can end this run.
        Assert.True(Compile(interpreter, "var/n = 0\nwhile(1)\n    n++\n").Success);
        var running = Task.Run(() => interpreter.Execute());
        // The delay lets the loop start before the stop request.
        await Task.Delay(200);
        interpreter.RequestStop();
        // WhenAny with a 10-second delay makes an ignored stop fail the test instead of hanging
        // it.
        Assert.Same(running, await Task.WhenAny(running, Task.Delay(10000)));
        Assert.Contains("stopped", await running);
        // Prepare readies a new program on the same interpreter; the files argument is null here.
        var prepared = interpreter.Prepare("world << \"second\"\n", BaseDir, null!, "main.dm");
        Assert.True(prepared.Success, prepared.Output);
        var second = Task.Run(() => interpreter.Execute());
        var finished = await Task.WhenAny(second, Task.Delay(10000)) == second;
        // The stop request is made whether or not the second run finished, so a run that hangs is
        // ended before the asserts.
        interpreter.RequestStop();
        Assert.True(finished);
        Assert.Equal("second", (await second).Trim());
    }
}
