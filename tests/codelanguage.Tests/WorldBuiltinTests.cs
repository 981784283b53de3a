/*
 * Compiles DM source with Interpreter, runs it, and checks the lines written to world against
 * expected arrays for savefiles, matrices, databases, icons, world config, movement, walks,
 * logging and sounds. Many tests pass the same code through RunBuilt as well, which builds a .dmb
 * with CraftBuild and loads it into a fresh Interpreter, so source and built runs must print the
 * same lines. Both helpers reset WorldRegistry and TypeRegistry before running, because those
 * registries are shared across the process. Tests that create files use temporary directories or
 * files and delete them in finally blocks.
 */
using System.IO.Compression;
using Xunit;

namespace codelanguage.Tests;

// World, movement, icon, sound, savefile and database builtins, driven from DM source.
public class WorldBuiltinTests
{
    /// <summary>
    /// Callers can pass their own interpreter so they can subscribe to its events or invoke procs
    /// on its world after the run.
    /// </summary>
    private static async Task<string[]> Run(string source, Interpreter? interpreter = null)
    {
        WorldRegistry.Reset(); // the process's world starts empty
        TypeRegistry.Reset(); // no types left over from another test's program
        interpreter ??= new Interpreter();
        var compiled = interpreter.Compile(source);
        Assert.True(compiled.Success, compiled.Output);
        // Output is split on newlines with empty entries dropped and entries trimmed, so a message
        // containing a newline becomes several entries and blank lines never appear in the
        // expected arrays.
        return (await interpreter.Execute()).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Every line is joined with a newline and a final newline is added; for example, Dm("a", "b")
    /// gives "a\nb\n".
    /// </summary>
    private static string Dm(params string[] lines) => string.Join("\n", lines) + "\n";

    // The world built from the code, loaded fresh as a Daemon or Seeker loads it, and run.
    private static async Task<string[]> RunBuilt(string code, Func<Interpreter, Task>? whileLoaded = null)
    {
        var dir = Directory.CreateTempSubdirectory("wbtbuild").FullName;
        try
        {
            // The build writes demo.cpe and its .dmb into the temporary directory, and the .dmb
            // path comes back in the result.
            var built = CraftBuild.Build(Path.Combine(dir, "demo.cpe"), code, dir);
            Assert.True(built.Success, built.Output);
            // The registries are reset after the build so that types registered while compiling do
            // not carry over into the loaded interpreter.
            WorldRegistry.Reset();
            TypeRegistry.Reset();
            var loaded = new Interpreter();
            Assert.True(loaded.LoadFromDmb(built.DmbPath!).Success);
            var output = (await loaded.Execute()).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The callback runs after Execute but before the finally block resets types and
            // deletes the directory, so it can still call procs on the loaded world.
            if (whileLoaded != null) await whileLoaded(loaded);
            return output;
        }
        finally
        {
            TypeRegistry.Reset();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task SavefileWriteReadImportAndNestedDirectories()
    {
        // A GUID-based name keeps this test's save file apart from those of other runs and tests.
        string name = "wbt_" + Guid.NewGuid().ToString("N");
        var saved = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var data = Directory.CreateTempSubdirectory("wbtdata").FullName;
        // XDG_DATA_HOME is pointed at a temporary directory for the duration of the test, and its
        // previous value is restored in finally.
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            var output = await Run(Dm(
                "var/savefile/F = new /savefile()",
                "F.Write(\"score\", 42)",
                "world << F.Read(\"score\")",
                "world << Read(F, \"score\")",
                "F.ImportText(\"hero = ann\\n\")",
                "world << F.Read(\"hero\")",
                $"var/savefile/D = savefile(\"{name}.sav\")",
                "D.Write(\"stats/hp\", 9)",
                $"var/savefile/E = savefile(\"{name}.sav\")",
                "world << E.Read(\"stats/hp\")",
                "world << isnull(E.Read(\"other/hp\"))"));
            // 42 is read back twice, once through F.Read and once through Read(F, ...); ImportText
            // sets hero; E opens the same named savefile that D wrote, so it sees stats/hp as 9;
            // the missing key other/hp reads as null, so isnull gives 1.
            Assert.Equal(new[] { "42", "42", "ann", "9", "1" }, output);
            // Exported as text and imported again, the number 1 stays a number.
            var exported = new SavefileData();
            exported.Set("lives", 1);
            // The data is exported to text and then imported into the same object, so Get compares
            // the value after the round trip.
            exported.FromExportText(exported.ToExportText());
            Assert.Equal(1, exported.Get("lives"));
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            // A savefile opened as name.sav is expected to be stored as name.json under
            // LocalApplicationData/CraftPlusPlus/Saves.
            var stray = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CraftPlusPlus", "Saves", name + ".json");
            if (File.Exists(stray)) File.Delete(stray); // the save folder was fixed before this test set XDG_DATA_HOME
            Directory.Delete(data, true);
        }
    }

    // savefile[key] << value and >> var, new /savefile(name) opening that savefile, ImportText(path, source) and ExportText(path, file); file << text
    // appends a line and file >> var reads the file; a list item >> var stays a shift. Alike from source and built.
    [Fact]
    public async Task SavefileAndFileOperatorsFromSourceAndBuilt()
    {
        var dir = Directory.CreateTempSubdirectory("wbtops").FullName;
        var names = new[] { "wbt_" + Guid.NewGuid().ToString("N"), "wbt_" + Guid.NewGuid().ToString("N") };
        // Each call builds a world/New program around one save name. Two names are used so that
        // the built run cannot read what the source run saved.
        string Code(string name) => Dm(
            "/world/New()",
            $"\tvar/savefile/S = new /savefile(\"{name}.sav\")",
            "\tS[\"name\"] << \"ann\"",
            "\tS[\"stats\"] << list(1, 2)",
            $"\tvar/savefile/T = new /savefile(\"{name}.sav\")",
            "\tvar/n",
            "\tvar/list/L",
            "\tT[\"name\"] >> n",
            "\tT[\"stats\"] >> L",
            "\tvar/list/K = list(0, 8)",
            "\tvar/k = 1",
            "\tK[2] >> k",
            "\tT.ImportText(\"/\", \"hp = 7\\nrole = \\\"mage\\\"\\n\")",
            "\tworld << \"[n] [L.len] [k] [T[\"hp\"] * 2] [T[\"role\"]]\"",
            $"\tvar/F = file(\"{Path.Combine(dir, name).Replace('\\', '/')}.txt\")",
            "\tF << \"one\"",
            "\tF << \"two\"",
            "\tvar/text",
            "\tF >> text",
            "\tworld << \"[length(text)] [text]\"",
            $"\tvar/G = file(\"{Path.Combine(dir, name).Replace('\\', '/')}.sav.txt\")",
            "\tT.ExportText(\"/\", G)",
            "\tS.ImportText(\"/\", G)",
            "\tworld << S[\"role\"]");
        try
        {
            // Tracing the expected output: n = ann and L.len = 2. K[2] >> k is a shift whose
            // result is discarded, so k stays 1. hp 7 * 2 = 14 and role = mage. After two <<
            // writes the file holds "one\ntwo\n", which is 8 characters; splitting it yields "8
            // one" and "two". Finally the exported text is imported into S, so S["role"] is mage.
            var expected = new[] { "ann 2 1 14 mage", "8 one", "two", "mage" };
            Assert.Equal(expected, await Run(Code(names[0])));
            Assert.Equal(expected, await RunBuilt(Code(names[1])));
        }
        finally
        {
            Directory.Delete(dir, true);
            // The savefile opened as name.sav is removed as name.json from the fixed save folder,
            // one file for each run.
            foreach (var name in names)
                File.Delete(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CraftPlusPlus", "Saves", name + ".json"));
        }
    }

    // new /matrix is the identity; Turn and Scale follow what a matrix already does, M1 * M2 does M1 then M2, and matrix
    // and vector arithmetic are alike from source and built; a vector's += changes the vector itself.
    [Fact]
    public async Task MatrixAndVectorArithmeticFromSourceAndBuilt()
    {
        var code = Dm(
            "/world/New()",
            "\tvar/matrix/M = matrix()",
            "\tM.Scale(2)",
            "\tM.Translate(1, 0)",
            "\tM.Turn(90)",
            "\tvar/matrix/P = matrix(1, 2, 3, 4, 5, 6) * matrix(2, 0, 0, 0, 2, 0)",
            "\tvar/matrix/I = P / P",
            "\tvar/matrix/A = P + matrix() - matrix()",
            "\tvar/vector/V = vector(3, 4) + vector(1, 1)",
            "\tvar/vector/W = vector(3, 4) * 2",
            "\tvar/vector/same = W",
            "\tW += vector(1, 1)",
            "\tvar/matrix/N = new /matrix()",
            "\tN.Scale(2, 3)",
            "\tworld << \"[round(M.a, 1)] [round(M.b, 1)] [round(M.c, 1)] [round(M.d, 1)] [round(M.e, 1)] [round(M.f, 1)]\"",
            "\tworld << \"[P.a] [P.c] [P.f] [round(I.a, 0.01)] [round(I.b, 0.01)] [round(I.e, 0.01)] [A.f] [V.x],[V.y] [same.x],[same.y] [N.a] [N.d] [N.e]\"");
        // M is scaled by 2 and then translated by (1, 0), so a=2, c=1, e=2. Turning by 90
        // afterwards maps the point to x'=2y and y'=-2x-1, which gives 0 2 0 -2 0 -1; rounding
        // hides trig residue. P is (1..6) scaled by 2, so a=2, c=6, f=12. P/P rounds to the
        // identity. same refers to the same vector as W, so after W = 6,8 and += 1,1 it reads 7,9.
        // N.Scale(2,3) gives a=2, d=0, e=3.
        var expected = new[] { "0 2 0 -2 0 -1", "2 6 12 1 0 1 12 4,5 7,9 2 0 3" };
        Assert.Equal(expected, await Run(code));
        Assert.Equal(expected, await RunBuilt(code));
    }

    [Fact]
    public async Task DatabaseOnTemporarySqliteFile()
    {
        var dir = Directory.CreateTempSubdirectory("wbtdb").FullName;
        try
        {
            // Backslashes are turned into forward slashes because the path is embedded in a DM
            // string literal.
            string db = Path.Combine(dir, "game.db").Replace('\\', '/');
            var output = await Run(Dm(
                $"var/database/db = new /database(\"{db}\")",
                "var/database/query/q = new /database/query(\"CREATE TABLE t(name TEXT, score INTEGER)\")",
                "world << q.Execute(db)",
                "q = new /database/query(\"INSERT INTO t VALUES(?, ?)\", \"ann\", 7)",
                "world << q.Execute(db)",
                "q = new /database/query(\"SELECT name, score FROM t\")",
                "q.Execute(db)",
                "while(q.NextRow())",
                "\tworld << \"[q.GetColumn(1)]=[q.GetColumn(2)]\"",
                "q = new /database/query(\"SELECT * FROM missing\")",
                "world << q.Execute(db)",
                "world << (length(q.ErrorMsg()) > 0)",
                "var/database/other = new /database()",
                $"world << (other.Open(\"{db}\") ? 1 : 0)",
                "q = new /database/query(\"SELECT score FROM t\")",
                "q.Execute(other)",
                "q.NextRow()",
                "world << q.GetColumn(1)"));
            // CREATE and INSERT each return 1. The SELECT yields one row, ann=7, with GetColumn
            // numbered from 1. Querying a missing table returns 0 and sets a non-empty ErrorMsg. A
            // second database object opened on the same file with Open sees the stored score 7.
            Assert.Equal(new[] { "1", "1", "ann=7", "0", "1", "1", "7" }, output);
        }
        finally { Directory.Delete(dir, true); }
    }

    // A 2x2 RGBA PNG (top row red, blue; bottom row green, white).
    private static byte[] Png()
    {
        // Each of the two rows is a filter byte of 0 followed by two RGBA pixels of four bytes
        // each, so there are 2 × 9 = 18 bytes.
        byte[] rows = { 0, 255, 0, 0, 255, 0, 0, 255, 255, 0, 0, 255, 0, 255, 255, 255, 255, 255 };
        using var idat = new MemoryStream();
        // leaveOpen is true so that idat can still be read after disposing the zlib stream, which
        // flushes the compressed data.
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest, true)) z.Write(rows);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Chunk(string type, byte[] body)
        {
            // PNG chunk lengths are big-endian, so the int is byte-swapped before BitConverter
            // writes it on a little-endian machine.
            png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(body.Length)));
            png.Write(System.Text.Encoding.ASCII.GetBytes(type));
            png.Write(body);
            // Four zero bytes fill the chunk's trailing CRC position.
            png.Write(new byte[4]);
        }
        // IHDR encodes width 2, height 2, bit depth 8, colour type 6 (RGBA), and zero for
        // compression, filter and interlace.
        Chunk("IHDR", new byte[] { 0, 0, 0, 2, 0, 0, 0, 2, 8, 6, 0, 0, 0 });
        Chunk("IDAT", idat.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    [Fact]
    public async Task IconFromCpiFileAndIconProcs()
    {
        var dir = Directory.CreateTempSubdirectory("wbticon").FullName;
        try
        {
            string path = Path.Combine(dir, "hero.cpi");
            var file = new CraftIconFile(path);
            file.AddState("idle", 2, 2).SetFrame(0, 0, Png());
            // The second state has no frame set, and its non-ASCII name checks that names survive
            // a save and reload.
            file.AddState("état", 2, 2);
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { Assert.True(file.Save(), file.LastError); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
            Assert.Contains("version = 4.0", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path)));
            var reloaded = new CraftIconFile(path);
            Assert.True(reloaded.Load(), reloaded.LastError);
            Assert.Equal(new[] { "idle", "état" }, reloaded.States.Select(s => s.Name));
            Assert.True(reloaded.GetState("idle").GetFrame(0, 0).Length > 8);

            var output = await Run(Dm(
                $"var/icon/I = icon(\"{path.Replace('\\', '/')}\")",
                "world << jointext(icon_states(I), \",\")",
                $"world << jointext(icon_states(icon(\"{path.Replace('\\', '/')}\", \"état\")), \",\")",
                "world << \"[I.GetPixel(1, 2)] [I.GetPixel(2, 2)] [I.GetPixel(1, 1)]\"",
                "MapColors(I, \"#00FF00\", \"#FF0000\", \"#0000FF\")",
                "world << I.GetPixel(1, 2)",
                "SetIntensity(I, 0.5)",
                "world << I.GetPixel(1, 2)",
                "Shift(I, 4, 1)",
                "world << isnull(I.GetPixel(1, 2))",
                "Scale(I, 4, 6)",
                "world << \"[I.Width()]x[I.Height()]\""));
            // GetPixel counts y from the bottom, so (1,2) is the top-left red pixel, (2,2) is blue
            // and (1,1) is green. MapColors turns red into #00FF00, and SetIntensity 0.5 turns
            // that into #008000. Shifting by 1 in direction 4 leaves (1,2) empty, and Scale
            // resizes the icon to 4x6.
            Assert.Equal(new[] { "idle,état", "état", "#FF0000 #0000FF #00FF00", "#00FF00", "#008000", "1", "4x6" }, output);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task WorldConfigMedalsScoresPortRepopAndReboot()
    {
        TypeRegistry.Reset(); // before the interpreter makes its world
        var interpreter = new Interpreter();
        string? reboot = null;
        // The handler records the reason that world.Reboot passes, which is checked as "3" below.
        interpreter.RebootRequested += reason => reboot = reason;
        var output = await Run(Dm(
            "world << SetConfig(\"APP/admin\", \"ann\", \"role=admin\")",
            "world << GetConfig(\"APP/admin\", \"ann\")",
            "SetMedal(\"Winner\", \"ann\")",
            "world << GetMedal(\"Winner\", \"ann\")",
            "ClearMedal(\"Winner\", \"ann\")",
            "world << isnull(GetMedal(\"Winner\", \"ann\"))",
            "SetScores(\"ann\", \"score=5\")",
            "var/list/L = GetScores()",
            "world << L[\"ann\"]",
            "SetScores(\"ann\", \"\")",
            "world << length(GetScores())",
            "world << world.OpenPort(0)",
            "world << (world.port > 0)",
            "world << shutdown()",
            "world << world.port",
            "new /obj(2, 2, 1)",
            "world.Reboot(3)"), interpreter);
        // Clearing the medal makes GetMedal null. Setting an empty score string removes ann, so
        // GetScores has length 0. OpenPort(0) returns 1 with a positive port, and shutdown resets
        // the port to 0.
        Assert.Equal(new[] { "1", "role=admin", "1", "1", "score=5", "0", "1", "1", "1", "0" }, output);
        Assert.Equal("3", reboot);

        var obj = WorldRegistry.GetAllOfType("/obj").Single();
        // Unregistering the obj lets Repop recreate it. The first Repop returns 1 and restores the
        // obj at 2,2; the second returns 0 because nothing is missing.
        WorldRegistry.Unregister(obj);
        Assert.Equal(1, (await interpreter.InvokeProcOnObject(interpreter.GetWorld()!, "Repop", new List<CraftValue>())).ToNumber());
        var restored = WorldRegistry.GetAllOfType("/obj").Single();
        Assert.Equal((2.0, 2.0), (restored.GetVar("x")!.ToNumber(), restored.GetVar("y")!.ToNumber()));
        Assert.Equal(0, (await interpreter.InvokeProcOnObject(interpreter.GetWorld()!, "Repop", new List<CraftValue>())).ToNumber());
    }

    [Fact]
    public async Task MovementStepsNeighboursAndBounds()
    {
        var output = await Run(Dm(
            "for(var/tx = 1 to 4)",
            "\tfor(var/ty = 1 to 4)",
            "\t\tnew /turf(tx, ty, 1)",
            "var/mob/m = new /mob(1, 1, 1)",
            "var/obj/goal = new /obj(3, 3, 1)",
            "world << step_towards(m, goal)",
            "world << \"[m.x],[m.y]\"",
            "world << step_to(m, goal, 1)",
            "world << step_away(m, goal, 1)",
            "world << \"[m.x],[m.y]\"",
            "world << step_to(m, goal)",
            "world << \"[m.x],[m.y]\"",
            "world << step_rand(m)",
            "world << ((goal in oview(5, m)) && !(m in oview(5, m)) && (m in view(5, m)))",
            "world << ((goal in orange(5, m)) && !(m in orange(5, m)))",
            "world << (!(m in oviewers(5, m)) && !(m in obounds(m, 64)) && (goal in obounds(m, 64)))",
            "world << ((m in hearers(m)) && (m in hearers(m, 0)) && (m in view(m, 0)) && (m in viewers(m, 0)) && !(m in ohearers(m, 0)))",
            "world << (bounds_dist(m, m) < 0)",
            "world << ((goal in bounds(65, 65, 32, 32, 1)) && !(goal in bounds(97, 65, 32, 32, 1)))",
            "goal.bound_x = 4",
            "goal.bound_y = 5",
            "var/pixloc/p = pixloc(goal)",
            "var/pixloc/q = bound_pixloc(goal, 5)",
            "world << \"[p.x],[p.step_x],[p.step_y] [q.x],[q.step_x],[q.step_y]\""));
        // Moving from 1,1 toward 3,3, the mob steps diagonally to 2,2. step_to with a minimum of 1
        // returns 0 because the mob is already within 1. step_away moves it to 2,1, and step_to
        // brings it back to 2,2. With 32-pixel tiles the goal spans pixels 65 to 96, so bounds at
        // 97 miss it. After setting bound_x and bound_y, pixloc reads 3,4,5 and bound_pixloc(goal,
        // 5) reads 4,3,4.
        Assert.Equal(new[] { "1", "2,2", "0", "1", "2,1", "1", "2,2", "1", "1", "1", "1", "1", "1", "1", "3,4,5 4,3,4" }, output);
    }

    // walk() and its kin keep stepping through the atom's Move() every Lag ticks until walk(Ref, 0) or a new walk;
    // walk_to(Ref, Trg, Min, Lag) stops Min tiles away. Alike from source and built.
    [Fact]
    public async Task WalksKeepSteppingFromSourceAndBuilt()
    {
        // a walks east until it is stopped at maxx 5, and its Move override counts steps. b's
        // walk_to stops 2 tiles short, at 3,2. c is stopped at once and stays at 1,3. d's north
        // walk is replaced by walk_towards, so it ends at 4,4.
        var code = Dm(
            "obj/walker",
            "\tvar/moves = 0",
            "\tMove()",
            "\t\tmoves++",
            "\t\treturn ..()",
            "/world/New()",
            "\tworld.maxx = 5",
            "\tfor(var/tx = 1 to 5)",
            "\t\tfor(var/ty = 1 to 4)",
            "\t\t\tnew /turf(tx, ty, 1)",
            "\tvar/obj/walker/a = new /obj/walker(1, 1, 1)",
            "\tvar/obj/b = new /obj(1, 2, 1)",
            "\tvar/obj/c = new /obj(1, 3, 1)",
            "\tvar/obj/d = new /obj(1, 4, 1)",
            "\twalk(a, EAST, 1)",
            "\twalk_to(b, locate(5, 2, 1), 2, 1)",
            "\twalk(c, EAST, 1)",
            "\twalk(c, 0)",
            "\twalk(d, NORTH, 1)",
            "\twalk_towards(d, locate(4, 4, 1), 1)",
            "/world/proc/Walked()",
            "\tvar/obj/walker/W = locate(/obj/walker)",
            "\tvar/list/at = list(W.moves > 3)",
            "\tfor(var/obj/O in world)",
            "\t\twalk(O, 0)",
            "\t\tat += \"[O.x],[O.y]\"",
            "\treturn jointext(at, \" \")");
        var walked = new List<string>();
        async Task Walked(Interpreter interpreter)
        {
            // The 1.5-second delay gives the lag-1 walks time to finish before Walked stops them
            // and reports their positions.
            await Task.Delay(1500);
            walked.Add((await interpreter.InvokeProcOnObject(interpreter.GetWorld()!, "Walked", [])).ToString());
        }
        var source = new Interpreter();
        await Run(code, source);
        await Walked(source);
        // The built run collects its positions inside the callback, while the loaded interpreter
        // is still alive.
        await RunBuilt(code, Walked);
        Assert.Equal(new[] { "1 5,1 3,2 1,3 4,4", "1 5,1 3,2 1,3 4,4" }, walked);
    }

    // world.log << x is written to the world's output (what the Daemon logs), or to the file set as world.log.
    [Fact]
    public async Task WorldLogGoesToOutputOrItsFile()
    {
        var log = Path.GetTempFileName();
        var code = Dm(
            "/world/New()",
            "\tworld.log << \"logged\"",
            $"\tworld.log = file(\"{log}\")",
            "\tworld.log << \"filed\"");
        try
        {
            Assert.Equal(new[] { "logged" }, await Run(code));
            Assert.Equal(new[] { "logged" }, await RunBuilt(code));
            // Both the source run and the built run append to the same log file, so "filed"
            // appears twice, while "logged" goes only to each run's output.
            Assert.Equal(new[] { "filed", "filed" }, File.ReadAllLines(log));
        }
        finally { File.Delete(log); }
    }

    [Fact]
    public async Task SoundArgumentsStatusDatumsAndScreenLoc()
    {
        var output = await Run(Dm(
            "var/sound/S = sound(\"wbt.ogg\", 1, 0, 3, 50)",
            "world << \"[S.channel] [S.volume] [S.repeat]\"",
            "S.Play()",
            "world << S.status",
            "var/list/playing = SoundQuery()",
            "var/sound/Q = playing[playing.len]",
            "world << \"[Q.file] [Q.channel]\"",
            "S.Stop()",
            "world << S.status",
            "new /matrix()",
            "new /icon()",
            "new /sound()"));
        // The arguments map to repeat 1, channel 3 and volume 50. Status is 1 after Play and 0
        // after Stop, and the last SoundQuery entry is the played sound.
        Assert.Equal(new[] { "3 50 1", "1", "wbt.ogg 3", "0" }, output);
        // Datums created with new /matrix, /icon and /sound are not registered as world objects.
        Assert.DoesNotContain(WorldRegistry.GetAll(), value => value.Type is "/matrix" or "/icon" or "/sound");

        Assert.True(ScreenLocParser.TryParse("3,5", out var numeric));
        // In a 320x240 view with 32-pixel tiles, "3,5" resolves to ((3-1)*32, (5-1)*32) = (64,
        // 128). A ":6" offset adds pixels, so "1,2:6" gives (0, 38) and "1:6,2" gives (6, 32).
        // EAST,NORTH gives (320-32, 240-32) = (288, 208).
        Assert.Equal(new ScreenPixelPosition(64, 128), ScreenLocLayout.Resolve(numeric, 320, 240, 32));
        Assert.True(ScreenLocParser.TryParse("1,2:6", out var withPixels));
        Assert.Equal(new ScreenPixelPosition(0, 38), ScreenLocLayout.Resolve(withPixels, 320, 240, 32));
        Assert.True(ScreenLocParser.TryParse("1:6,2", out var tilePixels) && tilePixels.MapId == null);
        Assert.Equal(new ScreenPixelPosition(6, 32), ScreenLocLayout.Resolve(tilePixels, 320, 240, 32));
        Assert.True(ScreenLocParser.TryParse("EAST,NORTH", out var corner));
        Assert.Equal(new ScreenPixelPosition(288, 208), ScreenLocLayout.Resolve(corner, 320, 240, 32));
    }
}
