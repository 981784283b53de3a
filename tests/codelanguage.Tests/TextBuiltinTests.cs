/*
 * Runs short DM programs through the interpreter and checks their printed output for text, list,
 * JSON/CSV/params, regex, math and browse builtins. Each test hands a multi-line body to Run,
 * which wraps it in mob/Login(), compiles it, executes it and returns one string per printed line.
 * Each expected array is matched against that list position by position, so every `world <<` line
 * that prints must have exactly one matching entry.
 */
using Xunit;

namespace codelanguage.Tests;

// Builtin procs driven from DM source: each line of Login() prints one result.
public class TextBuiltinTests
{
    private static async Task<string[]> Run(string body)
    {
        // Run resets only the type registry; any world state that persists between tests is not
        // cleared here.
        TypeRegistry.Reset(); // no types left over from another test's program
        var interpreter = new Interpreter();
        // Every body line is indented by four spaces and has any trailing carriage return removed,
        // so the raw string becomes the body of mob/Login().
        var compiled = interpreter.Compile("mob/Login()\n" + string.Concat(body.Split('\n').Select(line => "    " + line.TrimEnd('\r') + "\n")));
        Assert.True(compiled.Success, compiled.Output);
        // Carriage returns are removed and trailing newlines are trimmed before splitting, so a
        // final newline does not add an empty last entry.
        return (await interpreter.Execute()).Replace("\r", "").TrimEnd('\n').Split('\n');
    }

    [Fact]
    public async Task TextProcs()
    {
        // Several expected values are sums like a*10 + b so one line checks two results, and some
        // follow from the arguments: num2text_radix(-71, 36, 3) gives "-01z" because 71 = 1*36 +
        // 35 ("1z") and the pad width of 3 counts digits only; roll("3d1+2")*100 + roll(2, 1)*10 +
        // roll("d1-1") is 5*100 + 2*10 + 0 = 520; text("[1 + 1]a[]b[]", 5, "x") evaluates the
        // embedded expression and fills each empty [] with the next argument in order, giving
        // "2a5bx".
        var lines = await Run("""
            world << sorttext("apple", "APPLE") * 10 + (sorttext("apple", "Banana") == sorttextEx("apple", "banana"))
            world << replacetext("Hello hello HELLO", "hello", "bye")
            world << replacetext_char("ñañaña", "ña", "x", 3)
            world << spantext("aabbc", "ab")
            world << nonspantext("xyz,abc", ",")
            world << spantext_char("ééa b", "éa", 2)
            world << nonspantext_char("ééa b", " ")
            world << jointext(split_char("ä,b,c", ",", 3), "|")
            world << text2ascii("aé", 2)
            world << text2ascii_char("éa", 2)
            world << ascii2text(9731)
            world << addtext("a", 1, "b")
            world << length(trimtext("  hi "))
            world << num2text_radix(255, 16)
            world << num2text_radix(5, 2, 8)
            world << num2text_radix(-71, 36, 3)
            world << jointext(rgbarray(255, 128, 0), ",")
            world << splicetext("abcdef", 2, 4, "XY")
            world << gradient("#000000", "#FFFFFF", 0.5)
            world << gradient(list(0, "#FF0000", 1, "#0000FF", "loop"), 1.5)
            world << gradient("#FF0000", "#00FF00", "#0000FF", index = 0.25)
            world << (noise_hash(1, 2) == noise_hash(1, 2)) + (noise_hash(1, 2) == noise_hash(2, 1)) * 10 + (noise_hash(3) < 1) * 100
            rand_seed(7)
            var/a = rand(1, 100000)
            rand_seed(7)
            world << (a == rand(1, 100000))
            world << roll("3d1+2") * 100 + roll(2, 1) * 10 + roll("d1-1")
            world << findtext(ref(src), "\\ref\[0x")
            world << (locate(ref(src)) == src)
            world << text("[1 + 1]a[]b[]", 5, "x")
            world << "[isnull(text2path("/obj/nope"))][text2path("mob")]"
            """);
        // The gradient results are midpoints: black to white at 0.5 gives #808080; the looping
        // list wraps 1.5 to 0.5, halfway from red to blue; and with three colours, an index of
        // 0.25 lies halfway from red to green.
        Assert.Equal(new[]
        {
            "1", "Bye bye BYE", "ñaxx", "4", "3", "2", "3", "b|c", "233", "97", "☃", "a1b", "2", "ff", "00000101", "-01z", "255,128,0", "aXYdef",
            "#808080", "#800080", "#808000", "101", "1", "520", "1", "1", "2a5bx", "1/mob",
        }, lines);
    }

    [Fact]
    public async Task ListProcs()
    {
        // L.Copy(2, -1) yields 2+3, so a negative end counts back from the end and excludes that
        // element. L.Cut(-1) then leaves 1,2,3, which makes Contains(3)*10 + Find(2) equal 12 and
        // lets L.Pop(-1) return 3, leaving 1+2.
        var lines = await Run("""
            var/list/L = list(1, 2, 3, 4)
            world << jointext(L.Copy(2, -1), "+")
            L.Cut(-1)
            world << jointext(L, "+")
            world << L.Contains(3) * 10 + L.Find(2)
            var/list/A = list("a" = 5)
            world << A.Find(5)
            var/list/N = newlist(2, 3)
            world << N.len * 10 + length(N[1])
            world << isnull(N[2][3])
            world << length(listclearnulls(list(null, new /obj, 1, null)))
            world << "[sorttext("a", "b")] [sorttextEx("a", "B")] [istype(L, /list)]"
            var/list/E = list(1, 2, 3, 4)
            world << Find(E, 3, 1, 0)
            Cut(E, 2, 0)
            world << "[jointext(E, "+")] [L.Pop(-1)] [jointext(L, "+")]"
            """);
        // The value "23" comes from newlist(2, 3) having 2 entries of length 3, and "1 -1 1" shows
        // sorttextEx comparing by case where sorttext does not.
        Assert.Equal(new[] { "2+3", "1+2+3", "12", "a", "23", "1", "2", "1 -1 1", "3", "1 3 1+2" }, lines);
    }

    [Fact]
    public async Task JsonCsvParams()
    {
        var lines = await Run("""
            world << json_encode(list("a" = 1, "b" = list(1, "x")))
            var/list/J = json_decode(json_encode(list("k" = list(1, 2), "s" = "t")))
            world << J["s"]
            world << length(J["k"])
            var/list/P = params2list("a=1&b=x+y;c")
            world << P["b"]
            world << P.len
            world << list2params(list("k" = "v w", "n"))
            world << list2csv(csv2list("1,\"x,y\"\n2,z"))
            """);
        // csv2list followed by list2csv prints two rows, so one DM line yields the last two
        // entries, and the quoted field with a comma keeps its quotes.
        Assert.Equal(new[] { "{\"a\":1,\"b\":[1,\"x\"]}", "t", "2", "x y", "3", "k=v+w&n=n", "1,\"x,y\"", "2,z" }, lines);
    }

    [Fact]
    public async Task RegexProcs()
    {
        // findtext_char counts characters, so the digit after "ééa" is at 4, as with the
        // byte-counted findtext on "xyz42". REGEX_QUOTE makes "a.b*c" literal, so it matches
        // "xa.b*c" at 2 but not "xaxbbc", which the unquoted pattern would match.
        var lines = await Run("""
            var/regex/R = regex("^(\\w+)-(\\d+)$", "i")
            world << R.Find("Abc-12")
            world << R.group[2]
            world << R.match
            world << findtext("xyz42", regex("\\d+"))
            world << findtext_char("ééa1", regex("\\d"))
            world << replacetext("a-b-c", regex("-", "g"), "+")
            world << jointext(splittext("a1b22c", regex("\\d+")), "|")
            world << findtext("xa.b*c", regex(REGEX_QUOTE("a.b*c")))
            world << findtext("xaxbbc", regex(REGEX_QUOTE("a.b*c")))
            var/regex/G = regex("o", "g")
            world << G.Replace("foo", "0")
            var/regex/N = new /regex("B+", "i")
            world << "[N.Find("abbc")] [N.pattern]"
            """);
        Assert.Equal(new[] { "1", "12", "Abc-12", "4", "4", "a+b+c", "a|b|c", "2", "0", "f00", "2 B+" }, lines);
    }

    // arctan(x, y) is the angle of (x, y); ckeyEx keeps case, - and _; a regex datum's Find and Replace keep to Start/End;
    // json_encode writes quotes and non-ASCII text as DM does.
    [Fact]
    public async Task ArctanCkeyExRegexRangesAndJsonText()
    {
        // The Find(…, 1, 2) range covers only "a" and Find(…, 1, 3) reaches the first "b" at 2. A
        // Replace that starts at 3 changes only the second "b", and a Replace with end 3 changes
        // only the first.
        var lines = await Run("""
            world << "[arctan(0, 1)] [arctan(-1, 0)] [arctan(1, 1)]"
            world << ckeyEx("Hello World!_-x")
            var/regex/F = regex("b")
            world << "[F.Find("abcb", 1, 2)] [F.Find("abcb", 1, 3)]"
            var/regex/G = regex("b", "g")
            world << "[G.Replace("abab", "X", 3)] [G.Replace("abab", "X", 1, 3)]"
            var/s = "é\"<"
            world << json_encode(list("k" = s, s))
            """);
        Assert.Equal(new[] { "90 180 45", "HelloWorld_-x", "0 2", "abaX aXab", "{\"k\":\"é\\\"<\"}" }, lines);
    }

    [Fact]
    public async Task TurnBrowseAndMatrixInterpolate()
    {
        // With NORTH=1, SOUTH=2, EAST=4 and WEST=8, turn(NORTH, 90) is WEST (8), turn(EAST, -90)
        // is SOUTH (2) and turn(NORTH, 45) is NORTHWEST (9), giving 829. Halfway between the
        // identity and a 90-degree turn is a 45-degree rotation, so the entries are about ±0.71.
        var lines = await Run("""
            world << turn(NORTH, 90) * 100 + turn(EAST, -90) * 10 + turn(NORTH, 45)
            usr << browse("<b>hi</b>", "window=help;size=300x300")
            var/matrix/M = matrix()
            var/matrix/T = matrix()
            T.Turn(90)
            var/matrix/H = M.Interpolate(T, 0.5)
            world << "[round(H.a, 0.01)] [round(H.b, 0.01)] [round(H.d, 0.01)] [round(H.e, 0.01)]"
            """);
        // The browse line reports the window name parsed from the options and the 9-character
        // length of "<b>hi</b>", while the HTML itself is kept under the window name.
        Assert.Equal(new[] { "829", "[browse] window='help' html_length=9", "0.71 0.71 -0.71 0.71" }, lines);
        Assert.Equal("<b>hi</b>", BrowserService.GetWindow("help"));
    }
}
