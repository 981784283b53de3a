/*
 * Tests the IDE services end to end: each test builds its input in memory or in a temp directory,
 * drives one service and checks what comes back. Fresh resets the static TypeRegistry and
 * WorldRegistry before it creates an Interpreter, and Run then compiles and executes a program and
 * returns its printed lines. Tests that use the shared DmSkinSystem.Current reset it in finally,
 * so skin state does not carry into another test. The debugger tests run Execute on a worker task
 * and wait on a semaphore that StateChanged releases at each pause.
 */
using Xunit;

namespace codelanguage.Tests;

// IDE services: skin documents (DmfInterfaceDocument, DmSkinSystem), .dme projects, the language reference data,
// completion analysis (DmLiveAnalyzer), the debugger service and the map editor's tile strings with CraftMapFile.
public class EditorServicesTests
{
    /// <summary>
    /// Carriage returns are removed from the source before compiling and from the output
    /// afterwards, and trailing newlines are trimmed before the split. A program printing "a\nb\n"
    /// therefore gives {"a","b"}. A failed compile fails the test with the compiler output as its
    /// message.
    /// </summary>
    private static async Task<string[]> Run(Interpreter interpreter, string source)
    {
        var compiled = interpreter.Compile(source.Replace("\r", ""), Path.GetTempPath(), null, "main.dm");
        Assert.True(compiled.Success, compiled.Output);
        return (await interpreter.Execute()).Replace("\r", "").TrimEnd('\n').Split('\n');
    }

    private static Interpreter Fresh()
    {
        // The registries are reset through static calls before the Interpreter is constructed, so
        // types or world objects left by an earlier test are not visible to the next program.
        TypeRegistry.Reset();
        WorldRegistry.Reset();
        return new Interpreter();
    }

    [Fact]
    public async Task SkinDocumentRoundTripsAndSkinBuiltinsDriveControls()
    {
        // Flattens each element to id:type:left,top,widthxheight:text:source and joins the
        // elements with '|'. One string comparison then checks every parsed field and the element
        // order.
        static string Describe(DmfInterfaceDocument d) => string.Join("|", d.Elements.Select(e => $"{e.Id}:{e.Type}:{e.Left},{e.Top},{e.Width}x{e.Height}:{e.Text}:{e.Source}"));
        // The input has a leading comment line, a quoted title, pos and size pairs, a colour, and
        // a quoted text holding an escaped quote and a ';' that must not split the property list.
        var doc = DmfInterfaceDocument.Parse("""
            // skin
            main = Window(title="My Game";size=640x480;background-color=#101010)
            pane = Window(title="Pane";pos=10,20;size=300x200)
            view = Map(pos=0,0;size=480x360)
            say = Button(pos=5,400;size=80x24;text="Say \"hi\";now";macro="say")
            """);
        // The second Window, which has a pos, reads back as SubWindow, and main defaults to 0,0.
        // The Button's macro becomes its Source, and the escaped quote and ';' stay in its text.
        const string expected = "main:Window:0,0,640x480:My Game:|pane:SubWindow:10,20,300x200:Pane:|view:Map:0,0,480x360::|say:Button:5,400,80x24:Say \"hi\";now:say";
        Assert.Equal(expected, Describe(doc));
        // Writing the elements and parsing the result again must give the same description, so
        // Write and Parse invert each other for these fields.
        Assert.Equal(expected, Describe(DmfInterfaceDocument.Parse(DmfInterfaceDocument.Write(doc.Elements))));
        // A line that is not an id = Type(...) declaration makes Parse throw FormatException; the
        // line is not skipped.
        Assert.Throws<FormatException>(() => DmfInterfaceDocument.Parse("main = Window(size=1x1)\nthis is not a control"));

        var skin = DmSkinSystem.Current;
        // Current is shared by every test, so it is cleared before the program runs and again in
        // finally.
        skin.Reset();
        try
        {
            // winexists prints 0 before the first winset and 1 after it, so winset creates hud.
            // %20 decodes to a space. winshow with 0 reads back as is-visible=false. A winset with
            // a null control and the dotted output.font-size targets the same control as the
            // earlier call, so 22 replaces 20. winclone makes out2 exist.
            var lines = await Run(Fresh(), """
                world << winexists(usr, "hud")
                winset(usr, "hud", "text=Hello%20there;pos=3,4")
                world << winget(usr, "hud", "text")
                world << winexists(usr, "hud")
                winshow(usr, "hud", 0)
                world << winget(usr, "hud", "pos;is-visible")
                var/mob/M = new /mob()
                winset(M, "output", "font-size=20")
                winset(M, null, "output.font-size=22")
                world << winget(M, "output", "font-size")
                winclone(M, "output", "out2")
                world << winexists(M, "out2")
                """);
            Assert.Equal(new[] { "0", "Hello there", "1", "pos=3,4;is-visible=false", "22", "1" }, lines);

            // The Seeker registers the world's own skin: its controls replace the default ones.
            skin.RegisterSkin(doc);
            // After RegisterSkin the document's view control exists and the default output control
            // does not.
            Assert.Equal((true, false), (skin.Winexists("view"), skin.Winexists("output")));
            // Winget reads values from the registered document: the Button text with its quote,
            // the Map size as WxH and the Window title.
            Assert.Equal("Say \"hi\";now|480x360|My Game", $"{skin.Winget("say", "text")}|{skin.Winget("view", "size")}|{skin.Winget("main", "title")}");
        }
        finally { skin.Reset(); }
    }

    /// <summary>
    /// Writes the map to its Path and reads it into a new CraftMapFile, failing if either step
    /// returns false. The checks that follow therefore see what the file holds, not the in-memory
    /// object.
    /// </summary>
    private static CraftMapFile SaveAndReload(CraftMapFile map)
    {
        Assert.True(map.Save());
        var reloaded = new CraftMapFile(map.Path);
        Assert.True(reloaded.Load());
        return reloaded;
    }

    [Fact]
    public void MapEditorTopRowIsTheFilesFirstRowAndAnErasedCellStaysEmpty()
    {
        // The temp directory and everything in it are deleted in finally.
        var dir = Directory.CreateTempSubdirectory("craftmap").FullName;
        try
        {
            // What the editor's strokes leave in the tiles: the top row on screen is y = MaxY; Erase leaves no value.
            var map = new CraftMapFile(Path.Combine(dir, "map.cpm")) { MaxX = 2, MaxY = 2, MaxZ = 1 };
            // Builds the atom definition for a type and layers it onto the given tile. The second
            // argument is a direction, as the dir=4 check in the next test shows; with 2, no dir
            // var appears in the saved tiles here. Painting onto "0" gives the painted type alone.
            string Paint(string tile, string type) => MapEditorControl.ComposeTileWithAtom(tile, MapEditorControl.BuildPaintAtomDefinition(type, 2));
            map.Tiles[(1, 2, 1)] = map.Tiles[(2, 2, 1)] = Paint("0", "/turf/wall");
            // Painting /obj/rock onto a floor tile puts it after the turf, so the saved tile is
            // /turf/floor,/obj/rock.
            map.Tiles[(1, 1, 1)] = Paint(Paint("0", "/turf/floor"), "/obj/rock");
            map.Tiles[(2, 1, 1)] = Paint("0", "/turf/floor");
            // Removing the painted cell is what Erase does: the cell has no entry in Tiles, and
            // the saved file writes it as /turf/space.
            map.Tiles.Remove((2, 1, 1));
            var reloaded = SaveAndReload(map);
            // Finds the key the saved file gave a tile string; Single fails if the same tile was
            // given two keys.
            string Key(string tile) => reloaded.TileDefinitions.Single(d => d.Value == tile).Key;
            // Takes the two lines after the (1,1,1) header, which are the grid rows. The first of
            // them is y = 2, the top row on screen.
            var rows = File.ReadAllLines(map.Path).SkipWhile(l => !l.StartsWith("(1,1,1)")).Skip(1).Take(2);
            // Row y=2 holds two walls. Row y=1 holds the floor-and-rock cell, then the erased cell
            // written as /turf/space.
            Assert.Equal(new[] { Key("/turf/wall") + Key("/turf/wall"), Key("/turf/floor,/obj/rock") + Key("/turf/space") }, rows);
            Assert.Equal("/turf/wall", reloaded.Tiles[(1, 2, 1)]);
            // The Select tool picks the erased cell's first atom: a type, never a "0" atom in the next stroke.
            var picked = MapEditorControl.SplitAtoms(reloaded.Tiles[(2, 1, 1)]).First();
            // Painting the picked /turf/space onto the floor-and-rock tile replaces the turf and
            // keeps the rock, so a turf paint swaps the turf that is already there.
            Assert.Equal("/turf/space,/obj/rock", Paint(reloaded.Tiles[(1, 1, 1)], picked));
            // A map may also set single cells by their coordinates.
            File.WriteAllText(map.Path, "\"a\" = (/turf/floor)\n2,1,1 = /turf/wall\n(1,1,1) = {\"\na\n\"}\n");
            // The hand-written file holds a key definition, a bare 2,1,1 = type line, and a
            // (1,1,1) grid block with one row of key a. Reading it sets (1,1,1) from the grid key
            // and (2,1,1) from the coordinate line.
            var written = new CraftMapFile(map.Path);
            Assert.True(written.Load());
            Assert.Equal(("/turf/floor", "/turf/wall"), (written.Tiles[(1, 1, 1)], written.Tiles[(2, 1, 1)]));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MapEditorInlineValueWithNewlineAndTabRoundTripsThroughSaveAndRead()
    {
        var dir = Directory.CreateTempSubdirectory("craftmap").FullName;
        try
        {
            // An atom read from a map, picked with the Select tool and painted again with a direction.
            const string read = """/obj/sign{desc="line1\nline2\t\"end\"\\"}""";
            Assert.Equal("line1\nline2\t\"end\"\\", MapEditorControl.ParseAtomDef(read).vars["desc"]);
            var map = new CraftMapFile(Path.Combine(dir, "map.cpm")) { MaxX = 1, MaxY = 1, MaxZ = 1 };
            // Painting with direction 4 adds dir=4 to the sign's vars. The tile is saved and
            // reloaded before parsing, so the escapes must survive the file format.
            map.Tiles[(1, 1, 1)] = MapEditorControl.ComposeTileWithAtom("/turf/floor", MapEditorControl.BuildPaintAtomDefinition(read, 4));
            var atoms = MapEditorControl.ParseTileAtoms(SaveAndReload(map).Tiles[(1, 1, 1)]);
            Assert.Equal(new[] { "/turf/floor", "/obj/sign" }, atoms.Select(a => a.typePath));
            // The vars are sorted by key, so the check does not depend on the order the parser
            // yields them.
            Assert.Equal(new[] { "desc=line1\nline2\t\"end\"\\", "dir=4" }, atoms[1].vars.OrderBy(v => v.Key).Select(v => $"{v.Key}={v.Value}"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void IconFileDuplicatesAStateWholeAndReadsAPlainPngAsOneState()
    {
        var dir = Directory.CreateTempSubdirectory("crafticon").FullName;
        try
        {
            // Duplicate State copies the state whole, its movement flag too.
            var icon = new CraftIconFile(Path.Combine(dir, "a.cpi"));
            // The 3 and 2 become the state's width and height, which the PNG read below gives
            // back. Movement is set on the returned state object.
            icon.AddState("a", 3, 2).Movement = true;
            // This overload copies an existing state under a new name. The Movement check after
            // Save and Load shows that the flag is copied and written to the file.
            icon.AddState(icon.States[0], "a_copy");
            Assert.True(icon.Save() && icon.Load());
            Assert.True(icon.GetState("a_copy").Movement);
            // The icon editor, the map editor and the Seeker read a .png through CraftIconFile: one state "", the whole image.
            var png = Path.Combine(dir, "hero.png");
            File.WriteAllBytes(png, icon.States[0].GetFrame(0, 0)); // a frame is a plain PNG
            // A plain PNG loads as a single state named "" with the image's width and height. Its
            // frame is longer than the 8-byte PNG signature, and the file counts as unmodified
            // after Load.
            var plain = new CraftIconFile(png);
            Assert.True(plain.Load(), plain.LastError);
            var state = Assert.Single(plain.States);
            Assert.Equal(("", 3, 2, true, false), (state.Name, state.Width, state.Height, state.GetFrame(0, 0).Length > 8, plain.IsModified));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task RunKeepsTheSkinStateItsWorldSetAtStart()
    {
        var dir = Directory.CreateTempSubdirectory("craftskinrun").FullName;
        var skin = DmSkinSystem.Current;
        var cloned = new List<CpfControl>();
        // Lists a control's Changes as key=value pairs sorted by key and joined with ';', so the
        // comparison ignores insertion order. The ! assumes the control exists.
        string Changes(string id) => string.Join(";", skin.GetControl(id)!.Changes.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}"));
        try
        {
            File.WriteAllText(Path.Combine(dir, "interface.dm"), "");
            // With only interface.dm present, FindSkinFile with a null first argument finds no
            // skin file.
            Assert.Null(DmSkinSystem.FindSkinFile(null, dir)); // a project without a skin file has none
            File.WriteAllText(Path.Combine(dir, "interface.dmf"), "main = Window(size=640x480)\nmsg = Label(pos=0,0;size=100x20;text=Waiting)\npane = Window(title=Pane;pos=10,20;size=300x200)\n");
            // Run_Click registers the project's skin before world/New() and Login() run ...
            skin.Reset();
            // The skin is loaded from the found .dmf before the program runs. The returned
            // document is kept to check later that the run changed this same object.
            var registered = skin.LoadSkin(DmSkinSystem.FindSkinFile(null, dir)!);
            // Cloned is subscribed after LoadSkin and before the run, so only clones the program
            // makes are recorded. It is unsubscribed in finally.
            skin.Cloned += cloned.Add;
            // world/New resizes pane and then clones it as pane2. Login sets two properties on msg
            // and shows pane2.
            await Run(Fresh(), """
                world/New()
                    winset(null, "pane", "size=400x300")
                    winclone(null, "pane", "pane2")
                mob/Login()
                    winset(src, "msg", "text=Welcome;background-color=#ff0000")
                    winshow(src, "pane2")
                    ..()
                """);
            // ... and the Seeker attaching to the run builds that document from the state the world left: a clone as its
            // template under its own id (a later clone through Cloned, shown by a winshow without Show), each bound control showing what the world set.
            Assert.Same(registered, skin.Document);
            // The clone keeps its template's title, Pane.
            Assert.Equal(("Welcome", true, "Pane"), (skin.Winget("msg", "text"), skin.Winexists("pane2"), skin.Winget("pane2", "title")));
            var clone = Assert.Single(cloned);
            // Its width is 300, the template's size from the file, not the 400 that winset set
            // before the clone. That resize is held in the clone's Changes.
            Assert.Equal(("pane2", "SubWindow", 300.0), (clone.Id, clone.Type, clone.Width));
            // The clone is the same object that was placed into the registered document's
            // elements.
            Assert.Same(clone, registered.Elements.Single(e => e.Id == "pane2"));
            // msg records both properties Login set. pane2 records the size carried over from pane
            // and the visibility set by winshow.
            Assert.Equal(("background-color=#ff0000;text=Welcome", "is-visible=true;size=400x300"), (Changes("msg"), Changes("pane2")));
        }
        finally { skin.Cloned -= cloned.Add; skin.Reset(); Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task HiddenSkinControlsAreRegisteredAndShownByWinshowAndWinset()
    {
        var skin = DmSkinSystem.Current;
        try
        {
            // popup and hint are declared with is-visible=false, so they are registered but start
            // hidden.
            skin.RegisterSkin(DmfInterfaceDocument.Parse("main = Window(size=640x480)\npopup = Window(pos=0,0;size=200x100;is-visible=false)\nhint = Label(pos=0,0;size=80x20;text=Hi;is-visible=false)\n"));
            // The Seeker builds each registered control and collapses it while its is-visible state is false.
            Assert.Equal(("false", "false"), (skin.GetControl("popup")?.Get("is-visible"), skin.GetControl("hint")?.Get("is-visible")));
            // winshow with 1 and a winset of is-visible=true are two routes to the same state, and
            // both must leave is-visible true.
            await Run(Fresh(), """
                mob/Login()
                    winshow(src, "popup", 1)
                    winset(src, "hint", "is-visible=true")
                    ..()
                """);
            Assert.Equal(("true", "true"), (skin.GetControl("popup")?.Get("is-visible"), skin.GetControl("hint")?.Get("is-visible")));
        }
        finally { skin.Reset(); }
    }

    [Fact]
    public void SkinEditorSaveFormatReadsBackThroughTheDocumentParser()
    {
        // SkinEditorWindow writes each property with FormatProperty and reads them back with ParseProperties.
        var values = new Dictionary<string, string>
        {
            ["id"] = "quit", ["pos"] = "5,6", ["size"] = "80x24", ["text"] = "Save & Quit", ["command"] = "say \"a;b", ["image"] = @"icons\quit.png"
        };
        // Each pair is formatted alone and the results are joined with ';'. The values include '&'
        // with spaces, a quote before a ';', and a backslash, and ParseProperties must split and
        // unescape them back.
        var properties = string.Join(";", values.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
        // Both sides are sorted by key, so order does not matter.
        Assert.Equal(values.OrderBy(pair => pair.Key), DmfInterfaceDocument.ParseProperties(properties).OrderBy(pair => pair.Key));
        // The same properties go inside a Button declaration after a header comment. Parse maps
        // pos, size and text onto fields, and ParseProperties reads the other properties out of
        // Properties.
        var button = DmfInterfaceDocument.Parse($"// Craft++ Skin File\nquit = Button({properties})\n").Elements.Single();
        var rest = DmfInterfaceDocument.ParseProperties(button.Properties);
        Assert.Equal(("Save & Quit", "say \"a;b", @"icons\quit.png", 5.0, 80.0), (button.Text, rest["command"], rest["image"], button.Left, button.Width));
    }

    [Fact]
    public void DmeProjectLoadsIncludesAndDirectoriesAndSavesMembership()
    {
        var dir = Directory.CreateTempSubdirectory("craftdme").FullName;
        try
        {
            var dme = Path.Combine(dir, "game.dme");
            // The .dme has two FILE_DIR defines, one bare and one quoted, an unrelated #define,
            // and three includes between the markers: a backslash path, a.dm, and a.dm again in
            // angle brackets.
            File.WriteAllText(dme, "// game\n#define FILE_DIR .\n#define FILE_DIR \"icons\"\n#define DEBUG\n// BEGIN_INCLUDE\n#include \"code\\b.dm\"\n#include \"a.dm\"\n#include <a.dm>\n// END_INCLUDE\n");
            File.WriteAllText(Path.Combine(dir, "a.dm"), "var/a = 1");
            var project = DmeProject.Load(dme);
            // Both FILE_DIR values are kept in order, with the quotes removed.
            Assert.Equal(new[] { ".", "icons" }, project.Directories);
            // Include paths use forward slashes, and the second a.dm in angle brackets is dropped,
            // keeping the order they were first seen.
            Assert.Equal(new[] { "code/b.dm", "a.dm" }, project.Includes);
            // Compile order resolves each include against the .dme's directory, with b.dm first as
            // listed.
            Assert.Equal(Path.Combine(dir, "code", "b.dm"), project.GetCompileOrder()[0]);
            // code/b.dm is never written to disk, so it is the only missing file.
            Assert.Equal(new[] { Path.Combine(dir, "code", "b.dm") }, project.GetMissingFiles());
            Assert.True(project.Contains(Path.Combine(dir, "a.dm")));
            // AddInclude writes the .dme back. A fresh Load shows c.dm appended last, and the text
            // checks show other defines are kept and the new include sits before END_INCLUDE.
            Assert.True(project.AddInclude(Path.Combine(dir, "c.dm")));
            var saved = DmeProject.Load(dme);
            Assert.Equal(new[] { "code/b.dm", "a.dm", "c.dm" }, saved.Includes);
            Assert.Equal(project.Directories, saved.Directories);
            var text = File.ReadAllText(dme);
            Assert.Contains("#define DEBUG", text);
            Assert.True(text.IndexOf("#include \"c.dm\"") < text.IndexOf("// END_INCLUDE"));

            // A file renamed in the IDE's tree keeps its place in the project under its new name.
            File.Move(Path.Combine(dir, "a.dm"), Path.Combine(dir, "main.dm"));
            // The file is moved on disk first. RenameIncluded then rewrites its include in place,
            // between b.dm and c.dm.
            IdeFileFlow.RenameIncluded(dme, Path.Combine(dir, "a.dm"), Path.Combine(dir, "main.dm"));
            Assert.Equal(new[] { "code/b.dm", "main.dm", "c.dm" }, DmeProject.Load(dme).Includes);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void LanguageReferenceTopicsLookUpByIdWithContent()
    {
        var all = ReferenceData.GetAllTopics();
        // The count is passed as the failure message.
        Assert.True(all.Count > 100, all.Count.ToString());
        // Ids must be unique when case is ignored.
        Assert.Equal(all.Count, all.Select(t => t.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(new[] { "directive-define", "parent-call" }, id => Assert.NotNull(ReferenceData.GetTopic(id)));
        Assert.Equal("parent-call", ReferenceData.GetTopic("..")?.Id); // ..() is folded into parent-call
        var copy = ReferenceData.GetTopic("builtin-copytext")!;
        Assert.Equal("copytext()", copy.Title);
        // The Format section's first line is the call signature.
        Assert.Contains(copy.Sections, s => s.Heading == "Format" && s.Lines[0].Text == "copytext(text, start, end)");
        Assert.Contains(copy.Sections, s => s.Heading == "Parameters" && s.Lines.Any(l => l.Text.StartsWith("Start: ")));
        Assert.Contains(ReferenceData.GetRelatedTopics(copy), t => t.Id == "builtins-index");
        var keyword = ReferenceData.GetTopic("keyword-do")!;
        Assert.Contains("keywords", keyword.Categories);
        // Code lines keep their embedded newlines, as the "do\n" match shows.
        Assert.Contains(keyword.Sections, s => s.Lines.OfType<CodeContentLine>().Any(c => c.Code.Contains("do\n")));
        // An unknown id gives null rather than throwing.
        Assert.Null(ReferenceData.GetTopic("no-such-topic"));
        // The IDE resolves the word under the caret by id, alias, title or name(), in its case first (rand() is not Rand()).
        Assert.Equal(new[] { "builtin-copytext", "type-world", "type-turf", "typeproc-login", "parent-call", "builtin-rand", "typeproc-rand", null },
            new[] { "copytext", "world", "turf", "Login", "..", "rand", "Rand", "" }.Select(w => ReferenceData.ResolveTopic(w)?.Id));
        // Each built-in's examples compile (all but the signature catalog's placeholder calls).
        foreach (var code in all.Where(t => t.Id.StartsWith("builtin-")).SelectMany(t => t.Sections).SelectMany(s => s.Lines).OfType<CodeContentLine>().Select(c => c.Code).Where(c => !c.Contains("/* ")))
            Assert.True(Fresh().Compile(code, Path.GetTempPath(), null, "main.dm").Success, code);
    }

    [Fact]
    public async Task LiveAnalyzerOffersDeclaredProcsAndReportsLines()
    {
        const string source = "obj/door\n    var/locked = 1\n    proc/open(who, force)\n        locked = 0\n        return who\n";
        var analyzer = new DmLiveAnalyzer();
        // A well-formed source yields no diagnostics.
        Assert.Empty(analyzer.Analyze(source));
        // GetSignature finds open by name alone, although it is declared under obj/door.
        var open = analyzer.GetSignature("open");
        Assert.Equal(new[] { "who", "force" }, open?.Parameters);
        Assert.Contains("open", analyzer.GetAllProcNames());
        // Builtins such as copytext are offered alongside the declared procs.
        Assert.Contains("copytext", analyzer.GetAllProcNames());
        // Member completions come from the compiled types.
        await Run(Fresh(), source + "world << 1\n");
        // Run compiled the source plus a print statement, so TypeRegistry now holds /obj/door with
        // its var and its proc.
        Assert.Contains("locked", TypeRegistry.Get("/obj/door")!.DefaultVars.Keys);
        Assert.Contains("open", TypeRegistry.Get("/obj/door")!.Procs.Keys);

        // M. offers the members of the type M was declared with.
        analyzer.Analyze(source + "proc/test()\n    var/mob/M = new\n    for(var/global/obj/door/D in world)\n        M.\n");
        // M takes /mob from its var/mob declaration, though its new has no type. D takes its path
        // after global in the for header. locked, declared without a type path, gives null.
        Assert.Equal(("/mob", "/obj/door", null), (analyzer.GetVarType("M"), analyzer.GetVarType("D"), analyzer.GetVarType("locked")));

        // Procs declared by path (/proc/f, mob/verb/f) are offered too, with their parameters' names.
        analyzer.Analyze("/proc/alpha(x)\nmob/verb/say(msg as text, times = 2)\n");
        // Parameter names drop 'as text' and default values. The verb reports IsVerb with owner
        // /mob, while /proc/alpha has an empty owner.
        Assert.Equal(new[] { "proc /alpha(x)", "verb /mob/say(msg,times)" }, analyzer.GetUserProcs().Values.Select(s => $"{(s.IsVerb ? "verb" : "proc")} {s.OwnerType}/{s.Name}({string.Join(",", s.Parameters)})"));

        var wrong = analyzer.Analyze("proc/greet(who)\n    return 1\nproc/greet()\n    world << \"oops\n    sleep\n");
        Assert.Equal(new[] { "DM0010@3", "DM0030@4", "DM0020@5" }, wrong.Select(d => $"{d.Code}@{d.Line}"));
    }

    [Fact]
    public async Task DebuggerStopsTheRunAndStepsInTheSourceAndInTheBuiltWorld()
    {
        const string source = "proc/add(a, b)\n    var/sum = a + b\n    return sum\nproc/main()\n    var/x = add(1, 2)\n" +
            "    var/y = add(x, 10)\n    if(y)\n        world << \"[x] [y]\"\nmain()\n";
        var dir = Directory.CreateTempSubdirectory("craftdebug").FullName;
        var root = Path.Combine(dir, "main.dm");
        var interpreter = Fresh();
        var debugger = new DebuggerService(interpreter);
        var paused = new SemaphoreSlim(0);
        // StateChanged fires with IsRunning false at each pause, and the semaphore counts those
        // pauses so that Stop waits for exactly one.
        debugger.StateChanged += (_, s) => { if (!s.IsRunning) paused.Release(); };
        debugger.ToggleBreakpoint(root, 6);
        debugger.ToggleBreakpoint(root, 6);
        debugger.ToggleBreakpoint(root, 5);
        Assert.Equal(new[] { 5 }, debugger.Breakpoints[root]);
        debugger.Attach();
        try
        {
            // The IDE's run: the compiled source on a worker thread, then the built .cpp through the IR VM.
            foreach (var builtWorld in new[] { false, true })
            {
                if (builtWorld)
                {
                    interpreter = Fresh();
                    debugger.Follow(interpreter);
                }
                Assert.True(interpreter.Compile(source, dir, null, root).Success);
                if (builtWorld)
                {
                    var built = CraftBuild.Build(Path.Combine(dir, "demo.cpe"), source, dir, interpreter.Statements);
                    Assert.True(interpreter.LoadFromDmb(built.DmbPath!).Success);
                }
                // Execute runs on the thread pool because it blocks while paused, and the test
                // thread drives the steps.
                var run = Task.Run(interpreter.Execute);
                async Task<string> Stop()
                {
                    Assert.True(await paused.WaitAsync(TimeSpan.FromSeconds(30)), "no pause");
                    // The short wait gives the run time to finish if it were not held. IsCompleted
                    // false then shows that the thread is blocked at the stop.
                    await Task.Delay(50);
                    Assert.False(run.IsCompleted); // the running thread waits
                    // Only the program's own names are kept, sorted, so implicit locals stay out
                    // of the comparison.
                    var locals = debugger.GetLocals().Where(l => l.Key is "a" or "b" or "sum" or "x" or "y").OrderBy(l => l.Key);
                    return string.Join(", ", debugger.GetCallStack()) + " | " + string.Join(" ", locals.Select(l => $"{l.Key}={l.Value}"));
                }
                Assert.Equal("main (main.dm:5) | ", await Stop());
                debugger.StepInto();
                // StepInto enters add at its first line with a=1 and b=2 bound.
                Assert.Equal("add (main.dm:2), main (main.dm:5) | a=1 b=2", await Stop());
                debugger.StepOver();
                Assert.Equal("add (main.dm:3), main (main.dm:5) | a=1 b=2 sum=3", await Stop());
                debugger.StepOut();
                Assert.Equal("main (main.dm:6) | x=3", await Stop());
                debugger.StepOver(); // over the call into add, to the if on its own line
                Assert.Equal("main (main.dm:7) | x=3 y=13", await Stop());
                debugger.Continue();
                Assert.Contains("3 13", await run.WaitAsync(TimeSpan.FromSeconds(30)));
                Assert.False(debugger.IsPaused);
            }
        }
        finally
        {
            debugger.Detach(); // a failed step leaves no thread waiting
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task DebuggerStopsAtABreakpointInAnIncludedFileWithTheSameLocalsSourceAndBuilt()
    {
        var dir = Directory.CreateTempSubdirectory("craftdebug").FullName;
        var (a, b, root) = (Path.Combine(dir, "a.dm"), Path.Combine(dir, "code", "b.dm"), Path.Combine(dir, "game.dme"));
        // The sources are passed in a dictionary keyed by full path; the code directory is never
        // created on disk.
        var files = new Dictionary<string, string>
        {
            [a] = "world/New()\n    var/mob/M = new /mob\n    M.hello(5)\n",
            [b] = "mob/proc/hello(n)\n    var/k = n * 2\n    switch(n)\n        if(5)\n            return k\n",
            [root] = "#include \"a.dm\"\n#include \"code/b.dm\"\n"
        };
        try
        {
            // The IDE's Run of a project: its generated root includes each file; the breakpoint is keyed by the tab's path.
            foreach (var builtWorld in new[] { false, true })
            {
                var interpreter = Fresh();
                var debugger = new DebuggerService(interpreter);
                var paused = new SemaphoreSlim(0);
                debugger.StateChanged += (_, s) => { if (!s.IsRunning) paused.Release(); };
                debugger.ToggleBreakpoint(b, 5);
                debugger.Attach();
                // Compile gets the root text and the dictionary, so the includes resolve from
                // memory.
                Assert.True(interpreter.Compile(files[root], dir, files, root).Success);
                if (builtWorld)
                    Assert.True(interpreter.LoadFromDmb(CraftBuild.Build(root, files[root], dir, interpreter.Statements, files).DmbPath!).Success);
                var run = Task.Run(interpreter.Execute);
                Assert.True(await paused.WaitAsync(TimeSpan.FromSeconds(30)), "no pause");
                // CurrentFile is the full path the breakpoint used, while the call stack shows
                // file names only and type-qualified proc names.
                var stop = $"{debugger.CurrentFile}:{debugger.CurrentLine} {string.Join(", ", debugger.GetCallStack())}";
                // callee and caller are excluded. The rest must be the same in both passes,
                // including the implicit ., args, src and usr beside n and k.
                var locals = string.Join(" ", debugger.GetLocals().Keys.Where(k => k is not ("callee" or "caller")).Order());
                // Detach comes before awaiting the run, so the paused thread is released and the
                // task can finish.
                debugger.Detach();
                await run.WaitAsync(TimeSpan.FromSeconds(30));
                Assert.Equal(($"{b}:5 /mob/hello (b.dm:5), /world/New (a.dm:3)", ". args k n src usr"), (stop, locals));
            }
        }
        finally { Directory.Delete(dir, true); }
    }
}
