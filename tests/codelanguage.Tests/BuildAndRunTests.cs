using System.IO.Compression;
using Xunit;

namespace codelanguage.Tests;

// World build artifacts (CraftBuild → .cpp + .rsc), the IR compiler and VM (LoadFromDmb + Execute), project files
// (CraftEnvironment, IdeFileFlow) and craft:// join links.
public class BuildAndRunTests
{
    // Loops, switch, try/catch (also across procs), member/index stores, increments, compound and bitwise operators,
    // string constants, short-circuit &&/||, list & | ^, `in`, keyed list() and a lambda, over types with initial values
    // and an override calling ..(); world/New() calling a global proc and showing an object by its name.
    private const string Code = """
        turf/floor
            var/kind = "floor"
        obj/counter
            var/n = 1
            var/title = "c"
            proc/bump(k)
                n += k
                return n
            proc/bumped()
                return bump(2)
        /obj/item
            var/weight = 1
            proc/describe()
                return "item [weight]"
        /obj/item/sword
            weight = 5
            describe()
                return "sword; " + ..()
        proc/twice(x)
            return x * 2
        proc/kind(v)
            switch(v)
                if(1)
                    return "one"
                if(2, 3)
                    return "few"
                else
                    return "many"
        proc/first_over(list/M, v)
            for(var/y in M)
                if(y > v)
                    return y
        proc/safe(v)
            try
                if(v)
                    throw v
                world << "no throw"
            catch(var/exception/e)
                return "caught [e]"
            return "finished"
        proc/early()
            try
                return "early"
            catch(var/e)
                return "bad"
        proc/said(v)
            world << "said [v]"
            return v
        proc/deep(v)
            throw v
        proc/mid()
            var/here = "mid"
            try
                early()
                deep("x")
            catch(var/e)
                return "mid [e] [here]"
        var/total = 0
        for(var/i = 1 to 4)
            total += i
        var/j = 0
        while(j < 10)
            j++
            if(j == 2)
                continue
            if(j > 4)
                break
            total--
        world << "loops [total] [j]"
        var/list/L = list(3, 1, 2)
        L[2] = 5
        var/s = ""
        for(var/x in L)
            if(x == 5)
                continue
            s += "[x][first_over(L, x)]"
        world << "list [s] [L[2]]"
        world << kind(1) + kind(3) + kind(0)
        world << safe("boom")
        world << safe(0)
        var/obj/counter/C = new /obj/counter()
        C.title = "d"
        world << "[C.title] [C.bump(3)] [C.n] [twice(C.n)] [C.n++] [--C.n]"
        L.sort((a, b) => b - a)
        world << "sorted [L[1]][L[2]][L[3]]"
        world << "own [C.bumped()] " + mid()
        var/b = 6
        b |= 9
        b &= 13
        b ^= 5
        b <<= 2
        b >>= 1
        var/t = 0
        t ||= 7
        var/one = "1"
        world << "ops [b] [t] [6 & 3] [4 | 1] [istext("5")] [one + "2"]"
        world << "logic [0 || "x"] [said(1) && "y"] [0 && said(2)] [1 || said(3)] [said(4) || 5]"
        var/list/P = list(1, 2, 3)
        var/list/Q = list(2, 3, 4)
        world << "sets [jointext(P & Q, ",")] [jointext(P | Q, ",")] [jointext(P ^ Q, ",")]"
        var/turfs = 0
        for(var/turf/floor/T in world)
            if(T.kind == "floor")
                turfs++
        world << "map [world.maxx]x[world.maxy] [turfs]"
        var/list/A = list("b" = 2, "a" = 1)
        var/pairs = ""
        for(var/k in A)
            pairs += "[k]=[A[k]] "
        world << "keyed [pairs][(2 in L)] [(4 in L)] " + new /obj/item/sword().describe()
        mob/player
            var/hp = 10
            proc/hurt(n)
                hp -= n
                if(hp <= 0)
                    return "[name] falls"
                return "[name] has [hp] hp"
        /world/New()
            var/mob/player/p = new /mob/player()
            p.name = "hero"
            world << "world/New [p.hurt(3)], [p.hurt(8)], [twice(4)], [p]"

        """;

    private static string NewProjectDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "craft-build-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void WriteMap(string path, int size)
    {
        var map = new CraftMapFile(path) { MaxX = size, MaxY = size, MaxZ = 1 };
        for (int x = 1; x <= size; x++)
            for (int y = 1; y <= size; y++)
                map.Tiles[(x, y, 1)] = "/turf/floor";
        Assert.True(map.Save());
    }

    // A broken loop must fail the test, not hang it.
    private static async Task<string[]> Run(Interpreter interpreter) =>
        (await Task.Run(interpreter.Execute).WaitAsync(TimeSpan.FromSeconds(30))).Replace("\r", "").TrimEnd('\n').Split('\n');

    [Fact]
    public async Task BuiltWorldRunsInAFreshInterpreterLikeTheSource()
    {
        var dir = NewProjectDir();
        try
        {
            File.WriteAllText(Path.Combine(dir, "code.cc"), Code.Replace("\r", ""));
            WriteMap(Path.Combine(dir, "map.cpm"), 2);
            const string root = "#include \"map.cpm\"\n#include \"code.cc\"\n";
            var built = CraftBuild.Build(Path.Combine(dir, "demo.cpe"), root, dir);
            Assert.True(built.Success, built.Output);
            using (var world = ZipFile.OpenRead(built.DmbPath!))
                Assert.Equal(new[] { "ir/disassembly.txt", "ir/module.json", "manifest.json", "source/world.cc" },
                    world.Entries.Select(e => e.FullName).Order());
            using (var cache = ZipFile.OpenRead(built.RscPath!))
                Assert.Contains(cache.Entries, e => e.FullName == "resource/map.cpm");

            // A fresh process (Daemon, Seeker) knows only the standard types.
            TypeRegistry.Reset();
            var loaded = new Interpreter();
            var load = loaded.LoadFromDmb(built.DmbPath!);
            Assert.True(load.Success, load.Output);
            var fromArtifact = await Run(loaded);

            TypeRegistry.Reset();
            var compiled = new Interpreter();
            var compile = compiled.Compile(root, dir, null, "demo.cc");
            Assert.True(compile.Success, compile.Output);
            var fromSource = await Run(compiled);

            // The process that built the world (its source types registered) runs it alike.
            var rerun = new Interpreter();
            Assert.True(rerun.LoadFromDmb(built.DmbPath!).Success);
            Assert.Equal(fromSource, await Run(rerun));

            // The next world opened (the IDE's next Run after an edit, the Seeker's next world) starts from the standard types.
            var edited = CraftBuild.Build(Path.Combine(dir, "edited.cpe"),
                "/mob/player\n    var/mana = 3\n/world/New()\n    var/mob/player/p = new\n    world << \"[p.mana] [hascall(p, \"hurt\")] [(\"hp\" in p.vars)]\"\n", dir);
            var next = new Interpreter();
            Assert.True(next.LoadFromDmb(edited.DmbPath!).Success);
            Assert.Equal(new[] { "3 0 0" }, await Run(next));

            Assert.Equal(new[] { "loops 7 5", "list 3523 5", "onefewmany", "caught boom", "no throw", "finished",
                "d 4 4 8 4 4", "sorted 532", "own 6 mid x mid",
                "ops 16 7 2 5 1 12", "said 1", "said 4", "logic x y 0 1 4", "sets 2,3 1,2,3,4 1,4", "map 2x2 4", "keyed b=2 a=1 1 0 sword; item 5",
                "world/New hero has 7 hp, hero falls, 8, hero" }, fromArtifact);
            Assert.Equal(fromSource, fromArtifact);

            // 'file' literals name compile-time resources: a missing one fails the build.
            var missing = CraftBuild.Build(Path.Combine(dir, "broken.cpe"), "var/icon/I = 'gone.cpi'\n", dir);
            Assert.False(missing.Success);
            Assert.Equal(new[] { "gone.cpi" }, missing.MissingResources);
        }
        finally
        {
            TypeRegistry.Reset();
            Directory.Delete(dir, true);
        }
    }

    // Objects are true (only null, 0 and "" are false; no usr before a login); a proc hands back its `.` when it ends or
    // returns bare (also a method and its override); objects equal only themselves; list `-` and `-=` take an item (an
    // object by identity) or a list's items, `-=` a key's entry; `+` and `+=` keep keys, `+=` adds to the list itself.
    [Fact]
    public async Task TruthDotResultAndListRemovalMatchFromSourceAndBuilt()
    {
        const string code = """
            /obj/item
            /proc/g()
                . = 5
            /proc/bare()
                . = 4
                for(var/i in list(1, 2))
                    if(i == 2)
                        return
            /datum/d/proc/m()
                . = 6
            /datum/d/e/m()
                . = 7
            /world/New()
                var/obj/item/A = new /obj/item
                var/datum/d/x = new /datum/d
                var/datum/d/e/y = new /datum/d/e
                if(A)
                    world << "if [!A] [A ? 1 : 2] [x && y ? 1 : 0] [(null || 0 || "") ? 1 : 0] [(/obj/item && list()) ? 1 : 0] [usr ? 1 : 0]"
                world << "dot [g()] [bare()] [x.m()] [y.m()] [x == y] [x == x] [A == null]"
                var/list/L = list(3, 1, 2)
                var/list/M = L - 3
                L -= 1
                L["k"] = 9
                var/list/K = list("x" = 1, "y" = 2)
                K -= "x"
                world << "[jointext(L, ",")] [L.Find(2)] [jointext(M, ",")] [length(list(x, y, 3) - y - list(3))] [length(list(x, y) - list(y))] [length(K)] [K["y"]]"
                var/list/N = K
                K += list("z" = 3)
                world << "[N["z"]] [length(K + list("w" = 4))] [(K + list("w" = 4))["w"]]"
                var/list/Z = alist("a" = 1, b = 2)
                world << "[Z["a"]] [Z["b"]] [length(Z)]"

            """;
        var (fromSource, fromArtifact) = await RunBothWays(code);
        var expected = new[] { "if 0 1 1 0 1 0", "dot 5 4 6 7 0 1 0", "3,2,k 2 1,2 1 1 1 2", "3 3 4", "1 2 2" };
        Assert.Equal(expected, fromSource);
        Assert.Equal(expected, fromArtifact);
    }

    // The program run from source, then built and loaded by a fresh interpreter (standard types only); check sees each.
    // A map's text is written to map.cpm beside it.
    private static async Task ForSourceAndBuilt(string code, Func<Interpreter, Task> check, string? map = null)
    {
        var dir = NewProjectDir();
        try
        {
            if (map != null) File.WriteAllText(Path.Combine(dir, "map.cpm"), map);
            var built = CraftBuild.Build(Path.Combine(dir, "demo.cpe"), code, dir);
            Assert.True(built.Success, built.Output);
            foreach (var fromSource in new[] { true, false })
            {
                TypeRegistry.Reset();
                var interpreter = new Interpreter();
                Assert.True(fromSource ? interpreter.Compile(code, dir, null, "demo.cc").Success : interpreter.LoadFromDmb(built.DmbPath!).Success);
                await check(interpreter);
            }
        }
        finally
        {
            TypeRegistry.Reset();
            Directory.Delete(dir, true);
        }
    }

    private static async Task<(string[] FromSource, string[] FromArtifact)> RunBothWays(string code, string? map = null)
    {
        var runs = new List<string[]>();
        await ForSourceAndBuilt(code, async interpreter => runs.Add(await Run(interpreter)), map);
        return (runs[0], runs[1]);
    }

    // New() takes defaults and named arguments; a bare `new` makes the declared type; ..() from New() and from an
    // inherited or overriding proc reaches the parent once, with its defaults; initial(O.v) and /T::v; a world's own proc named
    // like a builtin; a static var keeps its value between calls; new /obj(loc) places it there, and `in` an atom looks
    // in its contents; new T makes the type held in T; .() calls the running proc again; nameof(x) is x's name.
    [Fact]
    public async Task ProcArgumentsNewAndParentCallsMatchFromSourceAndBuilt()
    {
        var (fromSource, fromArtifact) = await RunBothWays("""
            /datum/shape
                var/w = 1
                var/h = 2
                New(w = 3, h = 4)
                    src.w = w
                    src.h = h
                proc/grow(by = 1)
                    w += by
                    return w
            /datum/shape/square/New(s)
                ..(s, s)
            /datum/shape/tall
                h = 9
            /datum/shape/tall/grow(by)
                return ..() * 10
            var/list/made = list()
            /obj/thing
                New()
                    made += src
            /obj/thing/special
            proc/max(a, b)
                return "own max"
            proc/tick()
                var/static/calls = 0
                calls++
                return calls
            proc/fact(n)
                return n <= 1 ? 1 : n * .(n - 1)
            /world/New()
                var/datum/shape/a = new
                var/datum/shape/b = new /datum/shape(h = 7)
                var/datum/shape/square/c = new(5)
                var/datum/shape/tall/d = new(1)
                var/obj/thing/special/t = new
                world << "[a.type] [a.w][a.h] [b.w][b.h] [c.w][c.h] [d.grow()] [initial(d.h)][/datum/shape/tall::h] [d.h] [max(1, 2)] [made.len] [t.type]"
                tick()
                world << "[tick()] [tick()]"
                var/mob/m = new
                var/obj/thing/held = new(m)
                world << "[held.loc == m] [held in m] [t in m]"
                var/T = /datum/shape/tall
                var/datum/shape/v = new T
                world << "[v.type] [fact(4)] [nameof(T)]"

            """);
        var expected = new[] { "/datum/shape 34 37 55 20 99 4 own max 1 /obj/thing/special", "2 3", "1 1 0", "/datum/shape/tall 24 T" };
        Assert.Equal(expected, fromSource);
        Assert.Equal(expected, fromArtifact);
    }

    // A map's obj stands on its cell's turf (in its contents, found by locate() in it, in world and world.contents); a
    // quoted map value is read whole and unescaped as the map editor writes it, a bare number (dir=4) stays a number, a quoted one text; the
    // map's size comes after the world block's maxx.
    [Fact]
    public async Task MapAtomsStandOnTheirTurfsWithTheirValuesFromSourceAndBuilt()
    {
        var (fromSource, fromArtifact) = await RunBothWays("""
            /world
                maxx = 7
            #include "map.cpm"
            turf/floor
            obj/coin
                density = 1
            obj/sign
            /world/New()
                var/turf/T = locate(2, 2, 1)
                var/mob/M = new /mob(T)
                var/n = 0
                for(var/obj/coin/K in M.loc)
                    n++
                var/obj/coin/C = locate(/obj/coin)
                world << "[n] [C.loc == T] [(locate(/obj/coin) in T) == C] [(locate(/obj/coin) in world) == C] [C in world.contents] [world.maxx] [turn(C.dir, 90)] [C.density]"
                for(var/obj/sign/S in world)
                    world << "[S.name]|[S.desc]"

            """, """
            "a" = (/turf/floor)
            "b" = (/turf/floor,/obj/coin{dir=4;density=0})
            "s" = (/turf/floor,/obj/sign{name="Old \"Sign\"";desc="a;b"})
            "t" = (/turf/floor,/obj/sign{name="007";desc="1\n2"})
            (1,1,1) = {"
            aaa
            aba
            sta
            "}
            """);
        var expected = new[] { "1 1 1 1 1 3 1 0", "Old \"Sign\"|a;b", "007|1", "2" };
        Assert.Equal(expected, fromSource);
        Assert.Equal(expected, fromArtifact);
    }

    // A map's area is one object per area type: each of its turfs' loc, its contents holding them (the map setting them
    // asks no Enter()), a new turf made on one taking its place there; a mover stepping onto another area's turf is let
    // out and in by the areas' Exit() and Enter() and seen by their Exited() and Entered().
    [Fact]
    public async Task MapAreasHoldTheirTurfsAndSeeMoversCrossFromSourceAndBuilt()
    {
        var (fromSource, fromArtifact) = await RunBothWays("""
            #include "map.cpm"
            turf/floor
            turf/pad
            area
                Exit(O, N)
                    world << "exit [type]"
                    return 1
                Entered(O)
                    world << "in [type]"
                Exited(O)
                    world << "out [type]"
            area/town
            area/cave
            area/wild/Enter(O)
                world << "enter [type]"
                return 0
            /world/New()
                var/turf/T = locate(1, 1, 1)
                var/area/town/A = locate(/area/town)
                var/turf/P = new /turf/pad(locate(1, 2, 1))
                world << "[T.loc == A] [A.contents.len] [locate(2, 1, 1) in A] [P in A] [T.type]"
                var/mob/M = new /mob(T)
                world << "[step(M, EAST)] [step(M, NORTH)] [step(M, EAST)] [M.loc == locate(2, 2, 1)]"
                var/area/cave/C = locate(/area/cave)
                var/mob/L = locate(/mob) in C
                for(var/mob/W in C)
                    world << "[M in C] [M in A] [L == M] [W == M]"
            """, """
            "a" = (/area/town,/turf/floor)
            "b" = (/turf/floor,/area/wild)
            "c" = (/turf/floor,/area/cave)
            (1,1,1) = {"
            acb
            aab
            "}
            """);
        var expected = new[] { "1 3 1 1 /turf/floor", "exit /area/town", "out /area/town", "in /area/cave", "exit /area/cave", "enter /area/wild", "1 1 0 1", "1 0 1 1" };
        Assert.Equal(expected, fromSource);
        Assert.Equal(expected, fromArtifact);
    }

    // The world block's maxx, maxy, view and turf (the turf of a cell with none); a new turf made on a turf takes its
    // cell, with what stood there; the player's client.view (the Seeker's view radius) starts as world.view.
    [Fact]
    public async Task WorldBlockSettingsAndANewTurfInItsCellFromSourceAndBuilt()
    {
        var (fromSource, fromArtifact) = await RunBothWays("""
            /world
                maxx = 7
                maxy = 4
                view = 6
                turf = /turf/grass
            turf/grass
            turf/pad
            /world/New()
                var/turf/G = locate(2, 1, 1)
                var/obj/O = new /obj(G)
                var/turf/P = new /turf/pad(G)
                var/turf/Q = locate(2, 1, 1)
                world << "[world.maxx] [world.maxy] [world.view] [G.type] [Q.type] [Q == P] [O.loc == P] [P.x],[P.y]"
                var/obj/F = new /obj(locate(7, 1, 1))
                var/obj/E = new /obj(locate(1, 1, 1))
                world << "[F in view(E)] [F in orange(E)] [F in viewers(E)]"
            /mob/Login()
                world << client.view

            """);
        var expected = new[] { "7 4 6 /turf/grass /turf/pad 1 1 2,1", "1 1 0", "6" };
        Assert.Equal(expected, fromSource);
        Assert.Equal(expected, fromArtifact);
    }

    // A world's own Move() runs when called and for step() (the reference's example); ..() in an override declared without
    // parameters passes on the call's arguments; obj.Move(mob) puts the object in the mob if its Enter() allows, and
    // Move to the mob's turf takes it out again.
    [Fact]
    public async Task WorldsOwnMoveRunsForCallsAndStepsAndMovesIntoAtomsFromSourceAndBuilt()
    {
        var (fromSource, fromArtifact) = await RunBothWays("""
            #include "map.cpm"
            turf/floor
            turf/wall
                density = 1
            obj/key
            var/list/moves = list()
            /proc/record_movement(atom/A, turf/T, D)
                moves += "[T.x],[T.y]:[D]"
            mob/player/Move(NewLoc, Dir)
                if(!..()) return 0
                record_movement(src, NewLoc, Dir)
                return 1
            mob/bare
                var/n = 0
                Move()
                    n++
                    return ..()
            mob/shut/Enter(O)
                return 0
            /world/New()
                var/mob/player/M = new (locate(1,1,1))
                world << "Move [M.Move(locate(2,1,1), EAST)] at [M.x],[M.y]"
                world << "step [step(M, EAST)] at [M.x],[M.y]"
                world << "wall [step(M, NORTH)] at [M.x],[M.y]"
                world << "recorded [jointext(moves, " ")]"
                var/mob/bare/B = new (locate(1,3,1))
                world << "bare [B.Move(locate(2,3,1), EAST) > 0] [B.n] [B.x]"
                var/mob/H = new (locate(4,1,1))
                var/mob/shut/S = new (locate(5,3,1))
                var/obj/key/K = locate(/obj/key)
                world << "shut [K.Move(S)] [K.loc == S] [K.x],[K.y]"
                world << "get [K.Move(H)] [K.loc == H] [H.contents.len] [K in H]"
                world << "drop [K.Move(H.loc)] [K.loc == H] [H.contents.len] [K.x],[K.y]"

            """, """
            "a" = (/turf/floor)
            "w" = (/turf/wall)
            "k" = (/turf/floor,/obj/key)
            (1,1,1) = {"
            aaaaa
            awwka
            aaaaa
            "}
            """);
        var expected = new[] { "Move 1 at 2,1", "step 1 at 3,1", "wall 0 at 3,1", "recorded 2,1:4 3,1:4", "bare 1 1 2",
            "shut 0 0 4,2", "get 1 1 1 1", "drop 1 0 0 4,1" };
        Assert.Equal(expected, fromSource);
        Assert.Equal(expected, fromArtifact);
    }

    // A statement may start with ++ or . on the line after another; for(Init, Test, Inc), for(var/i in 1 to N step S)
    // and switch ranges count; new /list(3) has three slots; ~= ~! <=> %% and text < as in the interpreter; a runtime
    // error in a built world is caught by try/catch; break/continue <label> act on the labelled loop; ^^, a comparison
    // equal to 1, null unlike "", x / 0 null and A?.proc() skipped for a null A; += and ++ evaluate their target's list, index
    // or object once; calling an undefined proc is a runtime error.
    [Fact]
    public async Task StatementsOperatorsAndRuntimeErrorsMatchFromSourceAndBuilt()
    {
        var (fromSource, fromArtifact) = await RunBothWays("""
            proc/kind(n)
                switch(n)
                    if(1 to 4)
                        return "low"
                    if(5, 6 to 9)
                        return "mid"
                return "high"
            proc/risky(list/L)
                try
                    L.Add(1)
                catch(var/e)
                    return "caught"
                return "added"
            /datum/d/proc/m()
                . = 1
                . += 2
            var/calls = 0
            /datum/d/var/v = 0
            /datum/d/proc/self()
                calls++
                return src
            /world/New()
                var/n = 1
                n++
                ++n
                var/s = ""
                for(var/i = 1, i <= 3, i++)
                    s += "[i]"
                for(var/i in 10 to 1 step -4)
                    s += "-[i]"
                var/datum/d/D = new
                var/list/E = new /list(3)
                world << "[n] [s] [kind(2)][kind(6)][kind(10)] [D.m()] [E.len]"
                world << "[1 ~= 1] [2 ~! 2] [1 <=> 2] [-5 %% 3] [("ab" < "b")] [risky(null)] [risky(list())]"
                s = ""
                outer:
                for(var/a = 1 to 3)
                    for(var/b in list(1, 2, 3))
                        if(b == 2)
                            continue outer
                        if(a == 3)
                            break outer
                        s += "[a][b] "
                world << s
                var/datum/d/none
                world << "[1 ^^ 0][1 ^^ 1] [(1 < 2) == 1][null == ""][isnull(1 / 0)] [D?.m()][isnull(none?.m())]"
                var/list/C = list(1, 2, 3)
                var/k = 1
                C[k++] += 10
                D.self().v += 5
                D.self().v++
                world << "[C[1]] [C[2]] [k] [D.v] [calls]"
                nosuch(1)
                world << "after"

            """);
        var expected = new[] { "3 123-10-6-2 lowmidhigh 3 3", "1 0 -1 1 1 caught added", "11 21 ", "10 101 31", "11 2 2 6 2", "Runtime error: 'nosuch' is not a callable procedure." };
        Assert.Equal(expected, fromSource);
        Assert.Equal(expected, fromArtifact);
    }

    // call(target, name)(args) and call(/proc/name)(args) run the proc; a /proc/name path (still a path) is a value that map, filter,
    // reduce and sort run (sort sorts the list itself).
    [Fact]
    public async Task CallAndProcPathsMatchFromSourceAndBuilt()
    {
        var (fromSource, fromArtifact) = await RunBothWays("""
            /mob/npc/proc/add(a, b)
                return a + b
            proc/twice(x = 4)
                return x * 2
            proc/sum(a, b)
                return a + b
            proc/desc(a, b)
                return b - a
            /world/New()
                var/mob/npc/N = new
                var/p = /proc/twice
                var/list/S = list(1, 3, 2)
                world << "[call(N, "add")(2, 3)] [call(/proc/sum)(2, 3)] [call(p)()] [jointext(map(list(1, 2), p), ",")]"
                world << "[jointext(filter(list(0, 3), /proc/twice), ",")] [reduce(list(1, 2, 3), /proc/sum, 0)] [sort(S, /proc/desc) && jointext(S, ",")] [p] [ispath(p)]"

            """);
        var expected = new[] { "5 5 8 2,4", "3 6 3,2,1 /proc/twice 1" };
        Assert.Equal(expected, fromSource);
        Assert.Equal(expected, fromArtifact);
    }

    // A list << text goes to each mob in it (view() << text), a sound sent so plays (the sound service has it) and
    // prints nothing; for(var/client/C) and for(var/mob/M) loop as `in world`; "[client]" is its key;
    // var/obj/item/I = locate() in A finds the declared type.
    [Fact]
    public async Task ListOutputClientLoopAndLocateOfTheDeclaredTypeMatchFromSourceAndBuilt()
    {
        var (fromSource, fromArtifact) = await RunBothWays("""
            /obj/item
            /client/Click(object)
                world << "clicked [object == mob]"
            /mob/Login()
                var/obj/item/I = new(src)
                for(var/client/C)
                    world << "[C] [client]"
                    C.Click(src)
                for(var/mob/M)
                    var/obj/item/F = locate() in M
                    world << (F == I)
                var/list/L = list(src, I, new /mob, 1)
                L << "hi [L.len]"
                L << sound("bell", 0, 0, 9)
                var/list/P = SoundQuery()
                var/sound/S = P[P.len]
                world << "[S.file] [S.channel]"

            """);
        var expected = new[] { "Guest Guest", "clicked 1", "1", "hi 4", "bell 9" };
        Assert.Equal(expected, fromSource);
        Assert.Equal(expected, fromArtifact);
    }

    [Fact]
    public async Task NewProjectSourceLogsInItsPlayerWithIconInTheBuiltWorld()
    {
        var dir = NewProjectDir();
        try
        {
            foreach (var icon in new[] { "turf.cpi", "obj.cpi", "mob.cpi" })
                File.WriteAllText(Path.Combine(dir, icon), "");
            var source = CodeTemplates.CreateProjectSource("Demo");
            TypeRegistry.Reset();
            var interpreter = new Interpreter(); // the IDE's run: compile, build, load the .cpp, execute
            Assert.True(interpreter.Compile(source, dir, null, "code.cc").Success);
            var built = CraftBuild.Build(Path.Combine(dir, "Demo.cpe"), source, dir, interpreter.Statements);
            Assert.True(built.Success, built.Output);
            Assert.True(interpreter.LoadFromDmb(built.DmbPath!).Success);
            Assert.Contains("Welcome to Demo, Guest!", await Run(interpreter));
            var player = WorldRegistry.GetAllOfType("/mob").Single();
            Assert.Equal(("/mob/player", "mob.cpi"), (player.Type, player.GetVar("icon")?.ToString()));
        }
        finally
        {
            TypeRegistry.Reset();
            Directory.Delete(dir, true);
        }
    }

    // The Seeker's Open World, then another: each world opens in a new interpreter, whose login gives it its own player
    // in the registry; the last world's client.mob is in no registry now.
    [Fact]
    public async Task EachOpenedWorldLogsInItsOwnPlayer()
    {
        TypeRegistry.Reset();
        var first = new Interpreter();
        Assert.True(first.Compile("world\n    mob = /mob/knight\nmob/knight\n").Success);
        await Run(first);
        var second = new Interpreter();
        Assert.True(second.Compile("world\n    mob = /mob/rogue\nmob/rogue\n").Success);
        await Run(second);
        var player = second.GetClient()!.GetVar("mob")!;
        Assert.Equal("/mob/rogue", player.Type);
        Assert.Same(player, Assert.Single(WorldRegistry.GetAllOfType("/mob")));
        Assert.DoesNotContain(first.GetClient()!.GetVar("mob"), WorldRegistry.GetAll());
        TypeRegistry.Reset();
    }

    // What the Seeker shows of a world opened from source or from its built .cpp in a fresh interpreter: world.name
    // from the world block; the view radius 5 (world.view's default) of a world that sets none; a verb's set
    // name/category/hidden before it first runs (the verbs panel); set src in view(1) compiles; a verb's settings are
    // not its result.
    [Fact]
    public async Task SeekerSeesWorldNameAndVerbSettingsFromSourceAndBuilt()
    {
        const string code = "world\n    name = \"Test World\"\n    mob = /mob/player\nmob/player\n    verb/Look()\n"
            + "        set name = \"Look Around\"\n        set category = \"Actions\"\n        set hidden = 1\n"
            + "obj/rock\n    verb/Kick()\n        set src in view(1)\n        usr << \"kicked\"\n";
        await ForSourceAndBuilt(code, async interpreter =>
        {
            await Run(interpreter);
            Assert.Equal(("Test World", 5.0), (interpreter.GetWorld()!.GetVar("name")!.ToString(), interpreter.GetClient()!.GetVar("view")!.ToNumber()));
            var player = interpreter.GetClient()!.GetVar("mob")!;
            var look = TypeRegistry.Get("/mob/player")!.Verbs["Look"].VerbMetadata;
            Assert.Equal(("Look Around", "Actions", true), (look["name"].ToString(), look["category"].ToString(), look["hidden"].IsTruthy()));
            Assert.Equal("null", (await interpreter.CallProc(player, "Look")).Type);
        });
    }

    // The Seeker's stat panels, from source and built: each refresh clears them and runs the player's Stat(), where
    // statpanel("Status") makes the panel that stat(name, value) adds to and stat(null) clears; stat(panel, name, value)
    // adds to that panel; an object shows its name, a list a line per item; nothing of it goes to the output.
    [Fact]
    public async Task SeekerStatPanelsComeFromThePlayersStatFromSourceAndBuilt()
    {
        const string code = "world\n    mob = /mob/player\nmob\n    var/hp = 10\nmob/player\nobj/key\n    name = \"key\"\n"
            + "mob/Stat()\n    statpanel(\"Status\")\n    stat(\"Old\", 1)\n    stat(null)\n    stat(\"Health\", hp)\n"
            + "    stat(\"Name\", name)\n    stat(\"Me\", src)\n    stat(\"Info\", \"Level\", 2)\n    statpanel(\"Bag\", contents)\n";
        try
        {
            await ForSourceAndBuilt(code, async interpreter =>
            {
                await Run(interpreter);
                var player = interpreter.GetClient()!.GetVar("mob")!;
                TypeRegistry.Instantiate("/obj/key").SetVar("loc", player);
                var output = new List<string>();
                interpreter.OutputCallback = output.Add;
                Assert.NotNull(player.GetProc("Stat"));
                foreach (var hp in new[] { 10, 7 })
                {
                    player.SetVar("hp", CraftValue.FromNumber(hp));
                    BuiltinProcs.ClearStatPanels();
                    await interpreter.InvokeProcOnObject(player, "Stat", [], player);
                    Assert.Equal([[$"Health\t{hp}", "Name\tGuest", "Me\tGuest"], ["Level\t2"], ["key"]], BuiltinProcs.GetStatPanels());
                }
                Assert.Empty(output);
            });
        }
        finally
        {
            BuiltinProcs.ClearStatPanels();
        }
    }

    // The player's input(): as null|text or as null|num gives the answer of that type (here the default kept), `in L`
    // one of L's items (an object by its name, also as the default), from source and built.
    [Fact]
    public async Task InputGivesAnAnswerOfItsTypeOrItsListFromSourceAndBuilt()
    {
        const string code = "obj/key\n    name = \"key\"\n/world/New()\n    var/obj/key/K = new\n    var/n = input(\"Count?\", \"C\", 4) as null|num\n"
            + "    var/t = input(\"Name?\", \"N\", \"bob\") as null|text\n    var/c = input(\"Pick\", \"P\", \"b\") in list(\"a\", \"b\")\n"
            + "    var/o = input(\"Which?\") as obj in list(K)\n    var/d = input(\"Again?\", \"A\", K) in list(K)\n    world << \"[n + 1] [t] [c] [o == K] [d == K]\"\n";
        await ForSourceAndBuilt(code, async interpreter =>
        {
            interpreter.InputCallback = (message, title, defaultText) => message == "Which?" ? "key" : defaultText;
            Assert.Equal(["5 bob b 1 1"], await Run(interpreter));
        });
    }

    // The login mob stands on the turf at its place: its loc is that turf, whose contents hold it.
    [Fact]
    public async Task LoginMobStandsOnItsTurfFromSourceAndBuilt()
    {
        var (fromSource, fromArtifact) = await RunBothWays("world\n    mob = /mob/player\n#include \"map.cpm\"\nturf/floor\nmob/player/Login()\n    world << \"[loc.type] [src in loc]\"\n",
            "\"a\" = (/turf/floor)\n(1,1,1) = {\"\naaaaa\naaaaa\naaaaa\naaaaa\naaaaa\n\"}\n");
        Assert.Equal(["/turf/floor 1"], fromSource);
        Assert.Equal(fromSource, fromArtifact);
    }

    [Fact]
    public void ProjectFileListsMapBlocksAndRoundTrips()
    {
        var dir = NewProjectDir();
        try
        {
            File.WriteAllText(Path.Combine(dir, "code.cc"), "world << 1\n");
            File.WriteAllText(Path.Combine(dir, "interface.cpf"), "main = Window(title=\"x\")\n");
            var map = Path.Combine(dir, "map.cpm");
            WriteMap(map, 1);
            var cpe = Path.Combine(dir, "demo.cpe");
            File.WriteAllText(cpe, "#define DEBUG\n#include \"code.cc\"\n#include \"interface.cpf\"\nmap {\n    \"map.cpm\"\n}\nworld {\n    maxx = 5\n}\n");

            // New projects list maps in a map { } block.
            Assert.True(IdeFileFlow.IsIncluded(cpe, map));
            IdeFileFlow.SetIncluded(cpe, map, false);
            Assert.False(IdeFileFlow.IsIncluded(cpe, map));
            Assert.DoesNotContain("\"map.cpm\"", File.ReadAllText(cpe));
            IdeFileFlow.SetIncluded(cpe, map, true);
            Assert.True(IdeFileFlow.IsIncluded(cpe, map));

            var project = new CraftEnvironment("demo", dir);
            Assert.True(project.Load(cpe), project.LoadError);
            Assert.Equal(5, project.MaxX);
            Assert.True(project.Save());
            var reloaded = new CraftEnvironment("other", dir);
            Assert.True(reloaded.Load(cpe), reloaded.LoadError);
            Assert.Equal(new[] { "code.cc", "interface.cpf", "map.cpm" }, reloaded.Files.Select(f => Path.GetFileName(f.Path)));
            Assert.IsType<CraftMapFile>(reloaded.Files[2]);
            Assert.Equal(project.Settings.OrderBy(s => s.Key), reloaded.Settings.OrderBy(s => s.Key));
            Assert.Contains("DEBUG", reloaded.Defines);
            Assert.True(reloaded.Save() && reloaded.Load(cpe));
            Assert.Equal(5, reloaded.MaxX); // the world block is written back
            Assert.Single(reloaded.Defines, d => d.StartsWith("PROJECT_NAME "));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    // The IDE builds a project from a root that only #includes its files (an open buffer as compiled): the 'file'
    // literals in those files are what the build checks (in the project folder, then its FILE_DIR folders) and packs.
    [Fact]
    public async Task ProjectBuildChecksAndPacksTheResourcesOfItsIncludedFiles()
    {
        var dir = NewProjectDir();
        var outside = NewProjectDir();
        try
        {
            var external = Path.Combine(outside, "shared.cpi");
            File.WriteAllText(external, "");
            var code = Path.Combine(dir, "code.cc");
            File.WriteAllText(code, "obj/a\n    icon = 'gone.cpi'\n");
            const string root = "#include \"code.cc\"\n";
            var missing = CraftBuild.Build(Path.Combine(dir, "demo.cpe"), root, dir);
            Assert.Equal(new[] { "gone.cpi" }, missing.MissingResources);

            // A .dme's FILE_DIR folders are searched too; the Seeker finds the icon in the .rsc by the name the code uses.
            Directory.CreateDirectory(Path.Combine(dir, "icons"));
            File.WriteAllText(Path.Combine(dir, "icons", "gone.cpi"), "");
            File.WriteAllText(Path.Combine(dir, "demo.dme"), "#define FILE_DIR .\n#define FILE_DIR \"icons\"\n" + root);
            var fromFileDir = CraftBuild.Build(Path.Combine(dir, "demo.dme"), root, dir);
            Assert.True(fromFileDir.Success, fromFileDir.Output);
            Assert.True(ArtifactPackageInspector.ExtractArchiveToDirectory(fromFileDir.RscPath!, outside, out _));
            Assert.NotNull(ArtifactPackageInspector.ResolveIconPath("gone.cpi", outside, null));

            var buffers = new Dictionary<string, string> { [Path.GetFullPath(code)] = $"obj/a\n    icon = '{external}'\nworld << \"unsaved\"\n" };
            var built = CraftBuild.Build(Path.Combine(dir, "demo.cpe"), root, dir, null, buffers);
            Assert.True(built.Success, built.Output);
            using var cache = ZipFile.OpenRead(built.RscPath!);
            Assert.Contains(cache.Entries, e => e.FullName == "external/shared.cpi");
            TypeRegistry.Reset(); // the built world runs the open file's text, not the saved one
            var world = new Interpreter();
            Assert.True(world.LoadFromDmb(built.DmbPath!).Success);
            Assert.Equal(new[] { "unsaved" }, await Run(world));
        }
        finally
        {
            Directory.Delete(dir, true);
            Directory.Delete(outside, true);
        }
    }

    [Fact]
    public void MapSaveGivesEmptyAndErasedCellsTheirOwnSpaceKey()
    {
        var dir = NewProjectDir();
        try
        {
            var path = Path.Combine(dir, "map.cpm");
            var map = new CraftMapFile(path) { MaxX = 3, MaxY = 1, MaxZ = 1 };
            map.Tiles[(1, 1, 1)] = "/turf/space,/obj/rock";
            map.Tiles[(3, 1, 1)] = "0"; // "0" is the empty value of tile strings; (2,1,1) is never painted
            Assert.True(map.Save());
            Assert.DoesNotContain("(0)", File.ReadAllText(path));
            var reloaded = new CraftMapFile(path);
            Assert.True(reloaded.Load());
            Assert.Equal(new[] { "/turf/space,/obj/rock", "/turf/space", "/turf/space" },
                Enumerable.Range(1, 3).Select(x => reloaded.Tiles[(x, 1, 1)]));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void JoinLinkParsesWhatCreateMakesAndRejectsMalformedLinks()
    {
        var entry = new HubEntry { HubPath = "ada/quest & co", ServerAddress = "::1", ServerPort = 6112, CertificateFingerprint = "AB12", LastHeartbeatUtc = DateTime.UtcNow };
        Assert.True(CraftJoinUri.TryParse(CraftJoinUri.Create(entry), out var target, out var error), error);
        Assert.Equal(new CraftJoinTarget("::1", 6112, "AB12", "ada/quest & co"), target);

        foreach (var link in new[] { "craft://host/?tls=1&game=g", "craft://host:6112/?game=g", "craft://host:6112/?tls=1", "http://host:6112/?tls=1&game=g", "craft:nothing" })
        {
            Assert.False(CraftJoinUri.TryParse(link, out var rejected, out var reason), link);
            Assert.Null(rejected);
            Assert.NotEmpty(reason);
        }
    }
}
