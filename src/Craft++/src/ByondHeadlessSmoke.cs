/*
 * Runs one long headless check of the runtime's BYOND-compatible surface and throws
 * InvalidOperationException at the first expectation that does not hold, so a normal return means
 * every check passed. One Interpreter is created up front and reused for proc dispatch through
 * InvokeProcOnObject. BuiltinProcs.Execute covers global procedures, and TypeRegistry.Instantiate
 * builds typed objects. Several steps temporarily replace shared static state (the context
 * argument accessor, the database adapter, movement hooks, world maxx, an external function) and
 * put it back in finally blocks. Some values carry over between steps, such as dynamicList, vector
 * and world, so the order of the checks matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace codelanguage
{
    /// <summary>
    /// Has no fields of its own; the state its checks depend on lives in the static registries,
    /// BuiltinProcs and DatabaseRuntime that it calls into, plus the private adapter below.
    /// </summary>
    public static class ByondHeadlessSmoke
    {
        /// <summary>
        /// Must be awaited to completion; it takes no input and returns nothing, signalling failure
        /// only by exception. After it returns, WorldRegistry still holds the turfs and atoms
        /// registered here, and both WorldAccessor delegates still point at this interpreter's
        /// world.
        /// </summary>
        public static async Task VerifyAsync()
        {
            // The parity audit runs first, before any object is built, so a registration gap is
            // reported before any runtime behavior is tried.
            var apiInventory = ByondParityAudit.MeasureApiSurface();
            // Any non-zero count stops the run. The counts come from three separate inventories:
            // global procedures, modern type fields and type procedures.
            if (apiInventory.GlobalProcedures.MissingProcedures.Count != 0
                || apiInventory.ModernTypeSurface.MissingFields.Count != 0
                || apiInventory.TypeProcedures.MissingFields.Count != 0)
            {
                throw new InvalidOperationException("BYOND API registration inventory has unregistered documented entries.");
            }

            // This interpreter serves all later dynamic dispatch except the compiled-source
            // checks, which each build their own Interpreter before calling Compile.
            var interpreter = new Interpreter();

            // Dynamic matrix/list procedure dispatch.
            CraftValue matrix = TypeRegistry.Instantiate("/matrix", null);
            // Scale(2,3) on a fresh matrix is expected to leave a=2 and e=3, the two scale
            // components, and the result must still be typed /matrix.
            CraftValue scaledMatrix = await interpreter.InvokeProcOnObject(matrix, "Scale", new List<CraftValue> { CraftValue.FromNumber(2), CraftValue.FromNumber(3) });
            // GetVar may return null, so the ?. turns a missing field into a nullable number that
            // compares unequal to the expected value and fails the check instead of throwing
            // NullReferenceException.
            if (scaledMatrix.Type != "/matrix" || scaledMatrix.GetVar("a")?.ToNumber() != 2 || scaledMatrix.GetVar("e")?.ToNumber() != 3)
                throw new InvalidOperationException("Dynamic matrix dispatch failed.");
            // FromList(null) gives an empty list whose ListItems can be appended to directly,
            // without going through any proc.
            CraftValue dynamicList = CraftValue.FromList(null);
            dynamicList.ListItems.Add(CraftValue.FromString("smoke"));
            // Length is reached through the same InvokeProcOnObject path as object procs, so a
            // plain list counts as a dispatch target; one appended item must yield 1.
            if ((await interpreter.InvokeProcOnObject(dynamicList, "Length", new List<CraftValue>())).ToNumber() != 1)
                throw new InvalidOperationException("Dynamic list dispatch failed.");

            // BYOND List.Add utility overload: nested list arguments are flattened.
            dynamicList = CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("a") });
            // Add receives one argument that is itself a list of b and c. Flattening means the two
            // items are appended separately, so the list a becomes a, b, c rather than a plus a
            // nested list.
            CraftValue addResult = await interpreter.InvokeProcOnObject(dynamicList, "Add",
                new List<CraftValue> { CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("b"), CraftValue.FromString("c") }) });
            // Add must return a null-typed value, the count must be 3, and zero-based ListItems[2]
            // must hold c. This same dynamicList is reused by the association check further down.
            if (addResult.Type != "null" || dynamicList.ListItems.Count != 3 || dynamicList.ListItems[2].ToString() != "c")
                throw new InvalidOperationException("List Add flattening failed.");

            // JSON round-trip preserves structural associative data.
            CraftValue structured = BuiltinProcs.Execute("alist", new List<CraftValue> {
                CraftValue.FromString("answer"), CraftValue.FromNumber(42),
                CraftValue.FromString("ok"), CraftValue.FromBool(true) });
            // alist pairs alternating key and value arguments into answer=42 and ok=true, which
            // json_encode must emit in insertion order with no spaces.
            CraftValue encodedJson = BuiltinProcs.Execute("json_encode", new List<CraftValue> { structured });
            // Decoding starts from the encoded text value, not the original alist, so this is a
            // full text round trip.
            CraftValue decodedJson = BuiltinProcs.Execute("json_decode", new List<CraftValue> { encodedJson });
            // The string comparison is exact, so key order, whitespace and number formatting (42,
            // not 42.0) all matter. The decoded value must be a list indexed by the same keys,
            // with ok truthy.
            if (encodedJson.ToString() != "{\"answer\":42,\"ok\":true}" || decodedJson.Type != "list"
                || decodedJson.GetIndex(CraftValue.FromString("answer")).ToNumber() != 42
                || !decodedJson.GetIndex(CraftValue.FromString("ok")).ToBool())
                throw new InvalidOperationException("JSON list encoding/decoding failed.");

            // BYOND parameter separators are nested URL-encoded lists.
            CraftValue paramText = BuiltinProcs.Execute("list2params", new List<CraftValue> { structured });
            // params2list reverses list2params applied to the same alist.
            CraftValue paramList = BuiltinProcs.Execute("params2list", new List<CraftValue> { paramText });
            // Values come back as text, so the boolean true is expected to read back as the string
            // 1, while 42 still converts through ToNumber.
            if (paramList.GetIndex(CraftValue.FromString("answer")).ToNumber() != 42
                || paramList.GetIndex(CraftValue.FromString("ok")).ToString() != "1")
                throw new InvalidOperationException("Parameter list encoding/decoding failed.");

            // Icon constructors, metadata, and methods return mutable non-nil canvases.
            var icon = BuiltinProcs.Execute("icon", new List<CraftValue> {
                CraftValue.FromString("player.cpi"), CraftValue.FromString("idle"), CraftValue.FromNumber(2) });
            // The three arguments map to file, icon_state and dir. With no size given, icon_width
            // and icon_height are expected to report 32 by 32.
            if (icon.Type != "/icon" || icon.GetVar("icon_state")?.ToString() != "idle" || icon.GetVar("dir")?.ToNumber() != 2
                || BuiltinProcs.Execute("icon_width", new List<CraftValue> { icon }).ToNumber() != 32
                || BuiltinProcs.Execute("icon_height", new List<CraftValue> { icon }).ToNumber() != 32)
                throw new InvalidOperationException("Icon construction and metadata failed.");
            // Scale(64,48) must return an /icon and also change the original. The follow-up Width
            // call is made on icon, not scaledIcon, and must see 64.
            CraftValue scaledIcon = await interpreter.InvokeProcOnObject(icon, "Scale", new List<CraftValue> { CraftValue.FromNumber(64), CraftValue.FromNumber(48) });
            if (scaledIcon.Type != "/icon" || scaledIcon.GetVar("width")?.ToNumber() != 64 || scaledIcon.GetVar("height")?.ToNumber() != 48
                || (await interpreter.InvokeProcOnObject(icon, "Width", new List<CraftValue>())).ToNumber() != 64)
                throw new InvalidOperationException("Dynamic icon method dispatch failed.");

            // image() follows BYOND's optional ownership and layer parameter ordering.
            CraftValue image = BuiltinProcs.Execute("image", new List<CraftValue> {
                CraftValue.FromString("player.cpi"), CraftValue.FromString("/mob/player"),
                CraftValue.FromString("idle"), CraftValue.FromNumber(5), CraftValue.FromNumber(4) });
            // Arguments are icon, location, icon_state, layer and dir in that order, so 5 must
            // land in layer and 4 in dir. The location string fills the second slot even though it
            // is not checked.
            if (image.Type != "/image" || image.GetVar("icon_state")?.ToString() != "idle"
                || image.GetVar("layer")?.ToNumber() != 5 || image.GetVar("dir")?.ToNumber() != 4)
                throw new InvalidOperationException("BYOND image() argument mapping failed.");

            // HUD/image/screen typed Copy returns a distinct object with invariant fields.
            CraftValue sourceImage = image;
            // image is reassigned to the copy while sourceImage keeps the original, so
            // ReferenceEquals tells a new object apart from the same one handed back.
            image = await interpreter.InvokeProcOnObject(image, "Copy", new List<CraftValue>());
            if (image.Type != "/image" || ReferenceEquals(image, sourceImage)
                || image.GetVar("icon_state")?.ToString() != "idle" || image.GetVar("layer")?.ToNumber() != 5)
                throw new InvalidOperationException("Image Copy failed.");
            // The screen object gets screen_loc and icon_state through SetVar before copying, so
            // the check can see that values set after construction travel with the copy.
            CraftValue sourceScreen = TypeRegistry.Instantiate("/screen", null);
            sourceScreen.SetVar("screen_loc", CraftValue.FromString("1,1"));
            sourceScreen.SetVar("icon_state", CraftValue.FromString("hud"));
            CraftValue screenCopy = await interpreter.InvokeProcOnObject(sourceScreen, "Copy", new List<CraftValue>());
            if (screenCopy.Type != "/screen" || ReferenceEquals(screenCopy, sourceScreen)
                || screenCopy.GetVar("screen_loc")?.ToString() != "1,1" || screenCopy.GetVar("icon_state")?.ToString() != "hud")
                throw new InvalidOperationException("Screen Copy failed.");

            // CSV round-trips BYOND's quoted delimiters and doubled quote escapes.
            CraftValue csvRows = CraftValue.FromList(null);
            // The first row holds an embedded comma and embedded double quotes. list2csv must
            // quote the field and double the inner quotes for csv2list to split it back into
            // exactly two fields.
            csvRows.ListItems.Add(CraftValue.FromList(new List<CraftValue> {
                CraftValue.FromString("alpha,beta"), CraftValue.FromString("quote \"value\"") }));
            // The second row holds an embedded newline and an empty string. The parser must keep a
            // quoted line break inside one field rather than start a new row, so the round trip
            // still yields two rows.
            csvRows.ListItems.Add(CraftValue.FromList(new List<CraftValue> {
                CraftValue.FromString("line1\nline2"), CraftValue.FromString("") }));
            CraftValue csvText = BuiltinProcs.Execute("list2csv", new List<CraftValue> { csvRows });
            // csv2list parses csvText back and must return a list of row lists.
            CraftValue csvRound = BuiltinProcs.Execute("csv2list", new List<CraftValue> { csvText });
            // Fields are read with GetIndex using 1-based numeric indices, matching DM list
            // indexing, while ListItems[0] is the zero-based C# view of the first row.
            if (csvRound.Type != "list" || csvRound.ListItems.Count != 2
                || csvRound.ListItems[0].GetIndex(CraftValue.FromNumber(1)).ToString() != "alpha,beta"
                || csvRound.ListItems[0].GetIndex(CraftValue.FromNumber(2)).ToString() != "quote \"value\""
                || csvRound.ListItems[1].GetIndex(CraftValue.FromNumber(1)).ToString() != "line1\nline2")
                throw new InvalidOperationException("CSV quoting and multiline parsing failed.");

            // Local files through the legacy helper surface.
            string temp = Path.Combine(Path.GetTempPath(), "craftpp-parity-" + Guid.NewGuid().ToString("N"));
            // Each run uses a GUID-named directory under the system temp path so repeated or
            // parallel runs do not collide; source.txt and copy.txt both live inside it.
            string source = Path.Combine(temp, "source.txt");
            string copy = Path.Combine(temp, "copy.txt");
            try
            {
                // The directory must exist before text2file writes into it.
                Directory.CreateDirectory(temp);
                // The checks run in dependency order through short-circuiting ||: write, confirm
                // existence, read back the exact text, copy, then confirm the copy exists. The
                // first false stops the chain and throws.
                if (!BuiltinProcs.Execute("text2file", new List<CraftValue> {
                        CraftValue.FromString("Craft++ file smoke"), CraftValue.FromString(source) })
                    .ToBool()
                    || !BuiltinProcs.Execute("fexists", new List<CraftValue> { CraftValue.FromString(source) }).ToBool()
                    || BuiltinProcs.Execute("file2text", new List<CraftValue> { CraftValue.FromString(source) })
                        .ToString() != "Craft++ file smoke"
                    || !BuiltinProcs.Execute("fcopy", new List<CraftValue> { CraftValue.FromString(source), CraftValue.FromString(copy) })
                        .ToBool()
                    || !BuiltinProcs.Execute("fexists", new List<CraftValue> { CraftValue.FromString(copy) }).ToBool())
                    throw new InvalidOperationException("Filesystem compatibility failed.");
            }
            finally
            {
                // Cleanup deletes the whole directory recursively and swallows any exception, so a
                // cleanup error thrown from the finally cannot replace a check failure raised in
                // the try block.
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
            }

            // Adding an associative list keeps its associations.
            CraftValue keyedList = BuiltinProcs.Execute("alist", new List<CraftValue> { CraftValue.FromString("key"), CraftValue.FromNumber(9) });
            // dynamicList still holds a, b and c from the flattening check. Adding an alist must
            // bring its key association into that existing list, so indexing by the text key
            // yields 9.
            await interpreter.InvokeProcOnObject(dynamicList, "Add", new List<CraftValue> { keyedList });
            if (dynamicList.GetIndex(CraftValue.FromString("key")).ToNumber() != 9)
                throw new InvalidOperationException("List Add association preservation failed.");

            // arguments() reads the current context's argument accessor.
            var previousArgumentsAccessor = BuiltinProcs.CurrentContext?.ArgumentsAccessor;
            // The previous accessor is captured before the try so the finally can put it back even
            // when the check throws.
            try
            {
                if (BuiltinProcs.CurrentContext != null)
                {
                    // The accessor is a delegate read when arguments() runs, so a fixed list of
                    // active and 2 can be supplied without invoking a real proc.
                    BuiltinProcs.CurrentContext.ArgumentsAccessor = () => new List<CraftValue> { CraftValue.FromString("active"), CraftValue.FromNumber(2) };
                }
                // arguments() takes no parameters of its own; its result comes from the context
                // accessor.
                CraftValue runtimeArguments = BuiltinProcs.Execute("arguments", new List<CraftValue>());
                // The result must be a list of exactly two items, in the order the accessor
                // supplied them.
                if (runtimeArguments.Type != "list" || runtimeArguments.ListItems.Count != 2
                    || runtimeArguments.ListItems[0].ToString() != "active" || runtimeArguments.ListItems[1].ToNumber() != 2)
                    throw new InvalidOperationException("Contextual arguments() failed.");
            }
            finally
            {
                if (BuiltinProcs.CurrentContext != null)
                {
                    // Restoration uses the same null guard as the assignment, so the context is
                    // only touched when it exists.
                    BuiltinProcs.CurrentContext.ArgumentsAccessor = previousArgumentsAccessor;
                }
            }

            // Builds the syntax tree for list(score = 7, label = "smoke") by hand. The AssignExpr
            // arguments are the named-argument form, which the call visitor must turn into
            // associations instead of assigning to variables.
            var namedList = new CallExpr("list", new List<Expr>
            {
                new AssignExpr(new VariableExpr("score"), new LiteralExpr(CraftValue.FromNumber(7))),
                new AssignExpr(new VariableExpr("label"), new LiteralExpr(CraftValue.FromString("smoke")))
            });
            // VisitCallExpr returns object, so its result is cast. It is called directly on the
            // tree rather than through a compiled proc.
            CraftValue associativeList = (CraftValue)interpreter.VisitCallExpr(namedList);
            if (associativeList.Type != "list" || associativeList.GetIndex(CraftValue.FromString("score")).ToNumber() != 7
                || associativeList.GetIndex(CraftValue.FromString("label")).ToString() != "smoke")
                throw new InvalidOperationException("Named list construction failed.");

            // Typed normalization and invariant copy semantics.
            CraftValue vector = TypeRegistry.Instantiate("/vector", null);
            // Setting x=3 and y=4 gives a length-5 vector, so the normalized result is 0.6, 0.8.
            // Comparisons use a 0.0001 tolerance because the values are floating point.
            vector.SetVar("x", CraftValue.FromNumber(3));
            vector.SetVar("y", CraftValue.FromNumber(4));
            CraftValue normalized = await interpreter.InvokeProcOnObject(vector, "Normalize", new List<CraftValue>());
            // A missing field falls back to 0 through ??, which lies outside the tolerance and
            // fails the check.
            if (Math.Abs((normalized.GetVar("x")?.ToNumber() ?? 0) - 0.6) > 0.0001
                || Math.Abs((normalized.GetVar("y")?.ToNumber() ?? 0) - 0.8) > 0.0001)
                throw new InvalidOperationException("Dynamic vector dispatch failed.");
            // These checks read vector, not normalized, so they expect Normalize to have changed
            // the original. len must be 2, and size, the magnitude, must be 1 after normalization.
            // The Copy check further down relies on this as well.
            if (vector.GetVar("len")?.ToNumber() != 2
                || Math.Abs((vector.GetVar("size")?.ToNumber() ?? 0) - 1) > 0.0001)
                throw new InvalidOperationException("Vector len/size fields failed.");

            // A fresh client from the registry drives the login lifecycle.
            CraftValue client = TypeRegistry.Instantiate("/client", null);
            CraftValue login = await interpreter.InvokeProcOnObject(client, "Login", new List<CraftValue>());
            // Login must return true and set connected; Logout must return true and clear it. The
            // ?? true makes an absent connected field count as still connected, so a missing field
            // fails rather than passing.
            if (!login.ToBool() || client.GetVar("connected")?.ToBool() != true
                || !(await interpreter.InvokeProcOnObject(client, "Logout", new List<CraftValue>())).ToBool()
                || (client.GetVar("connected")?.ToBool() ?? true))
                throw new InvalidOperationException("Client Login/Logout lifecycle failed.");
            // With no mob attached and no destination given, both North and Move must return a
            // false value.
            if ((await interpreter.InvokeProcOnObject(client, "North", new List<CraftValue>())).ToBool()
                || (await interpreter.InvokeProcOnObject(client, "Move", new List<CraftValue>())).ToBool())
                throw new InvalidOperationException("Client movement without an attached mob or destination should fail safely.");
            // Only presence is checked: GetProc must return non-null for each listed name, and
            // none of these procs is called.
            foreach (string documentedClientProcedure in new[] { "Click", "Command", "Topic", "Stat", "SoundQuery", "GetAPI", "SetAPI", "MouseMove" })
            {
                if (client.GetProc(documentedClientProcedure) == null)
                    throw new InvalidOperationException($"Client procedure surface missing: {documentedClientProcedure}.");
            }
            // The client must start with byond_build 1688, an empty connection string and
            // authenticate false. The != false comparison also fails when authenticate is absent,
            // because a null bool? is not equal to false.
            if (client.GetVar("byond_build")?.ToNumber() != 1688
                || client.GetVar("connection")?.ToString() != ""
                || client.GetVar("authenticate")?.ToBool() != false)
                throw new InvalidOperationException("Client runtime fields failed.");
            // This /world instance is used only for the procedure-name check; it is not the
            // interpreter's world used later.
            CraftValue runtimeWorld = TypeRegistry.Instantiate("/world", null);
            foreach (string documentedWorldProcedure in new[] { "New", "Del", "Tick", "Topic", "Error", "Export", "Import", "GetConfig", "SetConfig", "Reboot" })
            {
                if (runtimeWorld.GetProc(documentedWorldProcedure) == null)
                    throw new InvalidOperationException($"World procedure surface missing: {documentedWorldProcedure}.");
            }
            // The root datum must expose the listed lifecycle and serialization proc names.
            CraftValue rootDatum = TypeRegistry.Instantiate("/datum", null);
            foreach (string documentedDatumProcedure in new[] { "New", "Del", "Read", "Write", "Topic" })
            {
                if (rootDatum.GetProc(documentedDatumProcedure) == null)
                    throw new InvalidOperationException($"Datum procedure surface missing: {documentedDatumProcedure}.");
            }
            // Reflection vars are checked on a plain /obj: type echoes its own path, parent_type
            // must be /atom/movable, and vars must be a list.
            CraftValue reflective = TypeRegistry.Instantiate("/obj", null);
            if (reflective.GetVar("type")?.ToString() != "/obj" || reflective.GetVar("parent_type")?.ToString() != "/atom/movable"
                || reflective.GetVar("vars")?.Type != "list")
                throw new InvalidOperationException("Datum reflection fields failed.");
            // The root atom must carry the listed interaction procs by name.
            CraftValue rootAtom = TypeRegistry.Instantiate("/atom", null);
            foreach (string documentedAtomProcedure in new[] { "New", "Del", "Click", "MouseMove", "Enter", "Cross", "Stat" })
            {
                if (rootAtom.GetProc(documentedAtomProcedure) == null)
                    throw new InvalidOperationException($"Atom procedure surface missing: {documentedAtomProcedure}.");
            }
            // Movement procs Move and Bump are checked on /atom/movable itself.
            CraftValue rootMovable = TypeRegistry.Instantiate("/atom/movable", null);
            if (rootMovable.GetProc("Move") == null || rootMovable.GetProc("Bump") == null)
                throw new InvalidOperationException("Movable procedure surface missing.");
            // Registry definitions are inspected directly here instead of instances: /list must
            // expose a Copy proc and a default len var, and /matrix and /regex must each register
            // New.
            TypeDefinition listType = TypeRegistry.Get("/list");
            if (listType == null || listType.Procs["Copy"] == null || !listType.DefaultVars.ContainsKey("len"))
                throw new InvalidOperationException("List type registry surface missing.");
            TypeDefinition matrixType = TypeRegistry.Get("/matrix");
            if (matrixType == null || matrixType.Procs["New"] == null)
                throw new InvalidOperationException("Matrix constructor procedure surface missing.");
            TypeDefinition regexType = TypeRegistry.Get("/regex");
            if (regexType == null || regexType.Procs["New"] == null)
                throw new InvalidOperationException("Regex constructor procedure surface missing.");

            // vector was normalized in place earlier, so a correct copy carries x=0.6, and it must
            // be a separate /vector object.
            CraftValue vectorCopy = await interpreter.InvokeProcOnObject(vector, "Copy", new List<CraftValue>());
            if (vectorCopy.Type != "/vector" || Math.Abs((vectorCopy.GetVar("x")?.ToNumber() ?? 0) - 0.6) > 0.0001 || ReferenceEquals(vectorCopy, vector))
                throw new InvalidOperationException("Vector Copy failed.");

            // The pattern ^craft anchors at the start, so Match against craft++ must succeed.
            CraftValue regex = TypeRegistry.Instantiate("/regex", null);
            regex.SetVar("pattern", CraftValue.FromString("^craft"));
            if (!(await interpreter.InvokeProcOnObject(regex, "Match", new List<CraftValue> { CraftValue.FromString("craft++") })).ToBool())
                throw new InvalidOperationException("Dynamic regex dispatch failed.");
            // After the match, the regex must record the matched text craft, a 1-based index of 1,
            // and the searched text.
            if (regex.GetVar("match")?.ToString() != "craft" || regex.GetVar("index")?.ToNumber() != 1
                || regex.GetVar("text")?.ToString() != "craft++")
                throw new InvalidOperationException("Regex match metadata failed.");

            // Typed appearance datums and snapshot materialization.
            CraftValue appearanceSource = new CraftValue("/obj");
            // appearanceSource is built with the CraftValue constructor rather than TypeRegistry.
            appearanceSource.SetVar("icon_state", CraftValue.FromString("smoke"));
            // Reading appearance after setting icon_state must produce an /appearance value
            // holding that icon_state.
            CraftValue appearance = appearanceSource.GetVar("appearance");
            if (appearance?.Type != "/appearance" || appearance.GetVar("icon_state")?.ToString() != "smoke")
                throw new InvalidOperationException("Appearance snapshot materialization failed.");

            // Asynchronous savefile completion, ordinary read, serialization, and replacement import.
            CraftValue savefile = TypeRegistry.Instantiate("/savefile", null);
            // Write then Read on the same savefile must return the stored string; each await
            // finishes before the next call starts.
            await interpreter.InvokeProcOnObject(savefile, "Write", new List<CraftValue> { CraftValue.FromString("smoke_key"), CraftValue.FromString("smoke_value") });
            if ((await interpreter.InvokeProcOnObject(savefile, "Read", new List<CraftValue> { CraftValue.FromString("smoke_key") })).ToString() != "smoke_value")
                throw new InvalidOperationException("Savefile round-trip failed.");
            // ExportText only needs to contain the key name, compared ordinally; its exact layout
            // is not asserted.
            if (!(await interpreter.InvokeProcOnObject(savefile, "ExportText", new List<CraftValue>())).ToString().Contains("smoke_key", StringComparison.Ordinal))
                throw new InvalidOperationException("Savefile ExportText failed.");
            CraftValue importedSavefile = TypeRegistry.Instantiate("/savefile", null);
            // ImportText on a second, empty savefile parses the key = value line so that Read of
            // imported returns value.
            await interpreter.InvokeProcOnObject(importedSavefile, "ImportText", new List<CraftValue> { CraftValue.FromString("imported = value\n") });
            if ((await interpreter.InvokeProcOnObject(importedSavefile, "Read", new List<CraftValue> { CraftValue.FromString("imported") })).ToString() != "value")
                throw new InvalidOperationException("Savefile ImportText failed.");

            // Database object lifecycle through the deterministic headless adapter.
            IByondDatabaseAdapter previousDatabaseAdapter = DatabaseRuntime.Adapter;
            // previousDatabaseAdapter is captured before the scripted adapter is swapped in, and
            // the finally restores it even if a database check throws.
            try
            {
                // With the scripted adapter, results are fixed: one column named value whose
                // single row holds ok.
                DatabaseRuntime.Adapter = new SmokeDatabaseAdapter();
                CraftValue database = TypeRegistry.Instantiate("/database", null);
                // The connection string is passed on to the adapter's Open, which ignores it.
                await interpreter.InvokeProcOnObject(database, "Connect", new List<CraftValue> { CraftValue.FromString("memory:") });
                // Query must produce a /database/query object, and every later call is made on
                // that query, not on the database.
                CraftValue databaseQuery = await interpreter.InvokeProcOnObject(
                    database, "Query", new List<CraftValue> { CraftValue.FromString("select smoke") });
                if (databaseQuery.Type != "/database/query")
                    throw new InvalidOperationException("Database query creation failed.");
                if (!(await interpreter.InvokeProcOnObject(databaseQuery, "Execute", new List<CraftValue>())).ToBool())
                    throw new InvalidOperationException("Database query execution failed.");
                // Columns comes from the adapter's fixed single-column array, so exactly one name,
                // value, is expected.
                CraftValue databaseColumns = await interpreter.InvokeProcOnObject(databaseQuery, "Columns", new List<CraftValue>());
                if (databaseColumns.ListItems.Count != 1 || databaseColumns.ListItems[0].ToString() != "value")
                    throw new InvalidOperationException("Database columns failed.");
                // NextRow returns true the first time because QueryState.AtRow starts false; a
                // second call before Reset would return false.
                if (!(await interpreter.InvokeProcOnObject(databaseQuery, "NextRow", new List<CraftValue>())).ToBool())
                    throw new InvalidOperationException("Database row iteration failed.");
                // GetColumn passes the name through to the adapter, which answers ok only for
                // value.
                if ((await interpreter.InvokeProcOnObject(databaseQuery, "GetColumn", new List<CraftValue> { CraftValue.FromString("value") })).ToString() != "ok")
                    throw new InvalidOperationException("Database column retrieval failed.");
                // Reset clears AtRow in the adapter, and Close must also return true; both share
                // one failure message.
                if (!(await interpreter.InvokeProcOnObject(databaseQuery, "Reset", new List<CraftValue>())).ToBool()
                    || !(await interpreter.InvokeProcOnObject(databaseQuery, "Close", new List<CraftValue>())).ToBool())
                    throw new InvalidOperationException("Database query lifecycle failed.");
            }
            finally
            {
                // Restores the earlier adapter even after a failed check.
                DatabaseRuntime.Adapter = previousDatabaseAdapter;
            }

            // `#pragma` publishes compatibility and warning policy as execution state.
            string pragmaSource = "#pragma push\n#pragma compatibility 515\n#if DM_VERSION == 515\nvar/legacy = 1\n#endif\n#pragma pop\n#if DM_VERSION == 516\nvar/current = 1\n#endif";
            // The preprocessor takes the source text and the current directory as its base, and
            // Process returns the transformed source.
            var pragmaPreprocessor = new Preprocessor(pragmaSource, System.Environment.CurrentDirectory, null);
            string processedPragma = pragmaPreprocessor.Process();
            if (!processedPragma.Contains("var/legacy", StringComparison.Ordinal)
                || !processedPragma.Contains("var/current", StringComparison.Ordinal))
                throw new InvalidOperationException("Compatibility pragma processing failed.");

            // ignore noisy silences the named warning noisy, so the warn noisy line must record
            // nothing, while loud is an unrelated name and must still be recorded.
            var warningPreprocessor = new Preprocessor("#pragma ignore noisy\n#pragma warn noisy suppressed text\n#pragma warn loud kept text",
                System.Environment.CurrentDirectory, null);
            // Process is called only to fill Warnings; its output is discarded.
            warningPreprocessor.Process();
            bool noisyKept = false, noisySuppressed = false;
            // Warnings are matched by substring: suppressed can only come from the noisy message
            // and loud only from the loud one.
            foreach (string warning in warningPreprocessor.Warnings)
            {
                if (warning.Contains("suppressed", StringComparison.Ordinal)) noisySuppressed = true;
                if (warning.Contains("loud", StringComparison.Ordinal)) noisyKept = true;
            }
            // Passing needs the noisy warning to be absent and the loud one present.
            if (noisySuppressed || !noisyKept)
                throw new InvalidOperationException("Named warning policy handling failed.");

            // error noisy escalates the named warning, so the following warn noisy must throw
            // ParseError out of Process. Any other exception type is not caught here and ends the
            // run.
            bool promoted = false;
            try
            {
                new Preprocessor("#pragma error noisy\n#pragma warn noisy escalated", System.Environment.CurrentDirectory, null).Process();
            }
            catch (ParseError)
            {
                // Reaching this catch is the pass condition.
                promoted = true;
            }
            if (!promoted) throw new InvalidOperationException("Named warning promotion to error failed.");

            // multiple is set inside a push/pop pair, so after pop AllowsMultipleIncludes must be
            // false again.
            var pragmaRestorer = new Preprocessor("#pragma push\n#pragma multiple\n#pragma pop", System.Environment.CurrentDirectory, null);
            pragmaRestorer.Process();
            if (pragmaRestorer.AllowsMultipleIncludes)
                throw new InvalidOperationException("Pragma pop did not restore include policy.");

            // world.Topic answers a ping for a live world.
            CraftValue liveWorld = TypeRegistry.Instantiate("/world", null);
            // TryWorldMethod returns false when it does not handle the method and otherwise
            // returns the result in topicStatus.
            if (!BuiltinProcs.TryWorldMethod(liveWorld, "Topic", new List<CraftValue> { CraftValue.FromString("ping") }, out var topicStatus))
                throw new InvalidOperationException("world.Topic(\"ping\") was not handled.");
            // A ping on a freshly instantiated world must give a number of at least 1.
            if (topicStatus.ToNumber() < 1)
                throw new InvalidOperationException("world.Topic(\"ping\") must report a live world.");

            // `#ifdef __MAIN__` is active only while compiling the selected root file.
            string preprocessed = new Preprocessor("#ifdef __MAIN__\nvar/in_main = 1\n#endif\n#include \"lib.dm\"",
                System.Environment.CurrentDirectory, "main.dme", null, path =>
                    path.EndsWith("lib.dm", StringComparison.OrdinalIgnoreCase)
                        ? "#ifdef __MAIN__\nvar/in_lib = 1\n#endif"
                        : null).Process();
            // The preprocessor above was built with main.dme as root and a file-reader delegate
            // that supplies text only for paths ending in lib.dm and returns null otherwise.
            // __MAIN__ is defined while processing the root text, so var/in_main survives, but not
            // inside the included lib.dm, so var/in_lib must be absent.
            if (!preprocessed.Contains("var/in_main", StringComparison.Ordinal)
                || preprocessed.Contains("var/in_lib", StringComparison.Ordinal))
                throw new InvalidOperationException("__MAIN__ scoping failed.");

            // `.dme` parsing gives include-relative paths the same base as source loading.
            string temporaryDmeDirectory = Path.Combine(Path.GetTempPath(), "craft_dme_" + Guid.NewGuid().ToString("N"));
            // A GUID-named temp directory holds a small project, and the finally deletes it again.
            Directory.CreateDirectory(temporaryDmeDirectory);
            try
            {
                string dmePath = Path.Combine(temporaryDmeDirectory, "test.dme");
                // The project file has two FILE_DIR defines and three includes between the
                // BEGIN_INCLUDE and END_INCLUDE markers. b.dm is listed before a.dm, and
                // missing.dm is never created.
                File.WriteAllText(dmePath, string.Join("\n", new[]
                {
                    "// test project",
                    "#define FILE_DIR code",
                    "#define FILE_DIR code/modules",
                    "",
                    "// BEGIN_INCLUDE",
                    "#include \"code/modules/b.dm\"",
                    "#include \"code/a.dm\"",
                    "#include \"code/missing.dm\"",
                    "// END_INCLUDE"
                }));
                // Only a.dm and b.dm are written, so exactly one include stays unresolved.
                Directory.CreateDirectory(Path.Combine(temporaryDmeDirectory, "code", "modules"));
                File.WriteAllText(Path.Combine(temporaryDmeDirectory, "code", "a.dm"), "var/a = 1");
                File.WriteAllText(Path.Combine(temporaryDmeDirectory, "code", "modules", "b.dm"), "var/b = 1");

                DmeProject project = DmeProject.Load(dmePath);
                // Directories keep declaration order, so code comes before code/modules.
                if (project.Directories.Count != 2 || project.Directories[0] != "code")
                    throw new InvalidOperationException(".dme FILE_DIR parsing failed.");
                // Includes keep file order rather than sorting, so b.dm stays first even though
                // a.dm would sort earlier.
                if (project.Includes.Count != 3 || project.Includes[0] != "code/modules/b.dm")
                    throw new InvalidOperationException(".dme include order failed.");
                // GetCompileOrder resolves each include against the .dme's own folder, so the
                // first entry must equal the absolute path of code/modules/b.dm under the temp
                // directory, built with the platform separator.
                if (project.GetCompileOrder()[0] != Path.Combine(temporaryDmeDirectory, "code", "modules", "b.dm"))
                    throw new InvalidOperationException(".dme include resolution failed.");
                // Only code/missing.dm should be reported.
                if (project.GetMissingFiles().Count != 1)
                    throw new InvalidOperationException(".dme missing-file detection failed.");
                // AddInclude gets an absolute path to a file that does not exist. It must still
                // return true and write the include back to the .dme on disk.
                if (!project.AddInclude(Path.Combine(temporaryDmeDirectory, "code", "c.dm")))
                    throw new InvalidOperationException(".dme AddInclude failed.");
                // Reloading from disk proves persistence: the new include must be fourth, stored
                // relative to the project in forward-slash form, and both FILE_DIR lines must
                // survive the rewrite.
                DmeProject saved = DmeProject.Load(dmePath);
                if (saved.Includes.Count != 4 || saved.Includes[3] != "code/c.dm")
                    throw new InvalidOperationException(".dme AddInclude persistence failed.");
                if (saved.Directories.Count != 2)
                    throw new InvalidOperationException(".dme save dropped FILE_DIR lines.");
            }
            finally
            {
                // Unlike the earlier cleanup there is no Exists check; any failure, including a
                // missing directory, is ignored.
                try { Directory.Delete(temporaryDmeDirectory, true); } catch { }
            }

            // Modern screen_loc views resolve BYOND's fixed-point center and edge anchors.
            if (!ScreenLocParser.TryParse("CENTER+1:4,MIDDLE-1:8", out var modernScreenLoc))
                throw new InvalidOperationException("Modern screen_loc parsing failed.");
            // Resolved against a 320 by 240 view with 32-pixel tiles, CENTER+1:4 gives 160 + 32 +
            // 4 = 196 and MIDDLE-1:8 gives 120 - 32 + 8 = 96.
            var resolvedScreenPoint = ScreenLocLayout.Resolve(modernScreenLoc, 320, 240, 32);
            if (resolvedScreenPoint.X != 196 || resolvedScreenPoint.Y != 96)
                throw new InvalidOperationException("Modern screen_loc layout failed.");

            // Particle assignment follows BYOND's object.particles lifecycle; null detaches.
            CraftValue particleObject = new CraftValue("/obj");
            // Assigning to the particles var must register the object with ParticleRuntime.
            CraftValue particles = new CraftValue("/particles");
            particleObject.SetVar("particles", particles);
            // TryGet must return the exact same /particles instance, not a copy.
            if (!ParticleRuntime.TryGet(particleObject, out var storedParticles) || !ReferenceEquals(storedParticles, particles))
                throw new InvalidOperationException("Particle attachment failed.");
            // Assigning a null value detaches, after which TryGet must report nothing.
            particleObject.SetVar("particles", CraftValue.Null());
            if (ParticleRuntime.TryGet(particleObject, out _))
                throw new InvalidOperationException("Particle detachment failed.");

            // Atom filters keep BYOND's blur/type/name filter surface and parameter overloads.
            CraftValue blurFilter = TypeRegistry.Instantiate("/filter", null);
            // A /filter built by the registry accepts type and size through SetVar and keeps its
            // type.
            blurFilter.SetVar("type", CraftValue.FromString("blur"));
            blurFilter.SetVar("size", CraftValue.FromNumber(2));
            if (blurFilter.Type != "/filter" || blurFilter.GetVar("type")?.ToString() != "blur")
                throw new InvalidOperationException("Filter typed datum failed.");
            // filter called with two strings is the positional form, and the second string must
            // become the filter's name.
            CraftValue namedFilter = BuiltinProcs.Execute("filter", new List<CraftValue> {
                CraftValue.FromString("blur"), CraftValue.FromString("smoke_blur") });
            if (namedFilter.Type != "/filter" || namedFilter.GetVar("name")?.ToString() != "smoke_blur")
                throw new InvalidOperationException("Filter constructor overload failed.");
            CraftValue filterObject = TypeRegistry.Instantiate("/obj", null);
            // Assigning one filter object to an atom's filters var must store a list keyed by the
            // filter name, so smoke_blur indexes back to the /filter.
            filterObject.SetVar("filters", namedFilter);
            CraftValue storedFilters = filterObject.GetVar("filters");
            if (storedFilters?.Type != "list" || storedFilters.GetIndex(CraftValue.FromString("smoke_blur")).Type != "/filter")
                throw new InvalidOperationException("Named atom filter assignment failed.");
            // A fresh interpreter compiles a proc that calls filter with named arguments, so the
            // runtime must map type, name and size by name rather than by position.
            var namedFilterInterpreter = new Interpreter();
            // Compile returns a result whose Success flag must be true before the proc can be
            // invoked.
            if (!namedFilterInterpreter.Compile("obj/proc/NamedFilter() { return filter(type=\"blur\", name=\"compiled_blur\", size=2) }\n").Success)
                throw new InvalidOperationException("Named filter argument procedure failed to compile.");
            CraftValue compiledNamedFilter = await namedFilterInterpreter.InvokeProcOnObject(
                TypeRegistry.Instantiate("/obj", null), "NamedFilter", new List<CraftValue>());
            if (compiledNamedFilter.Type != "/filter" || compiledNamedFilter.GetVar("name")?.ToString() != "compiled_blur")
                throw new InvalidOperationException("Named filter argument runtime failed.");
            CraftValue filterIdentifiers = CraftValue.FromList(null);
            filterIdentifiers.ListItems.Add(CraftValue.FromString("keep"));
            filterIdentifiers.ListItems.Add(CraftValue.FromString("drop"));
            // Passing a list to the global filter proc must not build a filter; the result must be
            // a list with two items.
            CraftValue keptFilters = BuiltinProcs.Execute("filter", new List<CraftValue> { filterIdentifiers });
            if (keptFilters.Type != "list" || keptFilters.ListItems.Count != 2)
                throw new InvalidOperationException("Global list filter semantics failed.");

            CraftValue particleEmitter = TypeRegistry.Instantiate("/particles", null);
            // count and life must be plain settable fields on a /particles datum.
            particleEmitter.SetVar("count", CraftValue.FromNumber(10));
            particleEmitter.SetVar("life", CraftValue.FromNumber(5));
            if (particleEmitter.GetVar("count")?.ToNumber() != 10 || particleEmitter.GetVar("life")?.ToNumber() != 5)
                throw new InvalidOperationException("Particle field surface failed.");

            // The interpreter's world carries BYOND 516 metadata and replaces a deleted area.
            CraftValue world = interpreter.GetWorld();
            // GetWorld must return a world the interpreter has already set up.
            if (world == null)
                throw new InvalidOperationException("World initialization failed.");
            // The world must report version 516 as text and build 1688 as a number, and already
            // hold an /area and a contents list.
            if (world.GetVar("byond_version")?.ToString() != "516" || world.GetVar("byond_build")?.ToNumber() != 1688
                || world.GetVar("area")?.Type != "/area" || world.GetVar("contents")?.Type != "list")
                throw new InvalidOperationException("BYOND 516 world metadata failed.");
            CraftValue originalArea = world.GetVar("area");
            // The accessor is pointed at this interpreter's world before del runs; it is set again
            // before the movement checks and left in place afterwards.
            BuiltinProcs.WorldAccessor = () => world;
            BuiltinProcs.Execute("del", new List<CraftValue> { originalArea });
            // After deletion, world.area must hold a different /area object rather than null or
            // the deleted one.
            CraftValue replacementArea = world.GetVar("area");
            if (replacementArea?.Type != "/area" || ReferenceEquals(originalArea, replacementArea))
                throw new InvalidOperationException("world.area replacement after deletion failed.");

            // callee and caller expose the running procedures.
            CraftValue callee = TypeRegistry.Instantiate("/callee", null);
            // A /callee instance is checked here only as a settable name and owner pair; nameof
            // uses it later.
            callee.SetVar("name", CraftValue.FromString("SmokeProc"));
            callee.SetVar("owner", CraftValue.FromString("/obj"));
            if (callee.GetVar("name")?.ToString() != "SmokeProc" || callee.GetVar("owner")?.ToString() != "/obj")
                throw new InvalidOperationException("Callee introspection surface failed.");
            var calleeInterpreter = new Interpreter();
            // Inside a compiled proc, callee refers to the running proc, so Smoke must return its
            // own name.
            if (!calleeInterpreter.Compile("obj/proc/Smoke() { return callee.name }\n").Success)
                throw new InvalidOperationException("Callee smoke procedure failed to compile.");
            if ((await calleeInterpreter.InvokeProcOnObject(TypeRegistry.Instantiate("/obj", null), "Smoke", new List<CraftValue>())).ToString() != "Smoke")
                throw new InvalidOperationException("Callee runtime introspection failed.");
            var callerInterpreter = new Interpreter();
            // Outer calls Inner through src, and caller inside Inner must name the calling proc,
            // so the result is Outer.
            if (!callerInterpreter.Compile("obj/proc/Inner() { return caller.name }\nobj/proc/Outer() { return src.Inner() }\n").Success)
                throw new InvalidOperationException("Caller smoke procedures failed to compile.");
            if ((await callerInterpreter.InvokeProcOnObject(TypeRegistry.Instantiate("/obj", null), "Outer", new List<CraftValue>())).ToString() != "Outer")
                throw new InvalidOperationException("Caller runtime introspection failed.");
            // nameof on the callee object must return its name var as set above.
            if (BuiltinProcs.Execute("nameof", new List<CraftValue> { callee }).ToString() != "SmokeProc")
                throw new InvalidOperationException("nameof(callee) failed.");
            // nameof(world) must agree with world.name, whatever that name is.
            string worldName = BuiltinProcs.Execute("nameof", new List<CraftValue> { world }).ToString();
            if (worldName != world.GetVar("name")?.ToString())
                throw new InvalidOperationException("nameof(world) failed.");

            // Headless sounds track their play status and extended fields.
            CraftValue sound = TypeRegistry.Instantiate("/sound", null);
            // Play and Stop only change status on the datum: 1 after Play and 0 after Stop.
            await interpreter.InvokeProcOnObject(sound, "Play", new List<CraftValue>());
            if (sound.GetVar("status")?.ToNumber() != 1)
                throw new InvalidOperationException("Headless sound Play semantics failed.");
            await interpreter.InvokeProcOnObject(sound, "Stop", new List<CraftValue>());
            if (sound.GetVar("status")?.ToNumber() != 0)
                throw new InvalidOperationException("Headless sound Stop semantics failed.");
            // pan takes a negative value and pitch a value above 1; both must read back unchanged.
            sound.SetVar("pan", CraftValue.FromNumber(-1));
            sound.SetVar("pitch", CraftValue.FromNumber(2));
            if (sound.GetVar("pan")?.ToNumber() != -1 || sound.GetVar("pitch")?.ToNumber() != 2)
                throw new InvalidOperationException("Extended sound field surface failed.");

            // A fresh client must accept view and perspective assignments and already hold a
            // screen list.
            CraftValue viewClient = TypeRegistry.Instantiate("/client", null);
            viewClient.SetVar("view", CraftValue.FromNumber(8));
            viewClient.SetVar("perspective", CraftValue.FromString("EYE"));
            if (viewClient.GetVar("view")?.ToNumber() != 8 || viewClient.GetVar("perspective")?.ToString() != "EYE"
                || viewClient.GetVar("screen")?.Type != "list")
                throw new InvalidOperationException("Extended client field surface failed.");

            // Global vector construction from numbers and from text.
            CraftValue builtVector = BuiltinProcs.Execute("vector", new List<CraftValue> {
                CraftValue.FromNumber(1), CraftValue.FromNumber(2), CraftValue.FromNumber(3) });
            // The numeric form takes x, y and z in order, so z must be 3.
            if (builtVector.Type != "/vector" || builtVector.GetVar("z")?.ToNumber() != 3)
                throw new InvalidOperationException("Global vector construction failed.");
            // The text form must split 4X5x6 on X in either letter case into x=4, y=5 and z=6.
            CraftValue parsedVector = BuiltinProcs.Execute("vector", new List<CraftValue> { CraftValue.FromString("4X5x6") });
            if (parsedVector.Type != "/vector" || parsedVector.GetVar("x")?.ToNumber() != 4
                || parsedVector.GetVar("y")?.ToNumber() != 5 || parsedVector.GetVar("z")?.ToNumber() != 6)
                throw new InvalidOperationException("String vector construction failed.");
            // Dot of (1,2,3) with itself is 1 + 4 + 9 = 14.
            if ((await interpreter.InvokeProcOnObject(builtVector, "Dot", new List<CraftValue> { builtVector })).ToNumber() != 14)
                throw new InvalidOperationException("Vector dot product failed.");

            // A num generator with equal bounds 4 and 4 has only one possible value, so Rand must
            // return exactly 4 whatever the random source gives.
            CraftValue generator = BuiltinProcs.Execute("generator", new List<CraftValue> {
                CraftValue.FromString("num"), CraftValue.FromNumber(4), CraftValue.FromNumber(4) });
            if ((await interpreter.InvokeProcOnObject(generator, "Rand", new List<CraftValue>())).ToNumber() != 4)
                throw new InvalidOperationException("Generator construction or Rand failed.");

            // The pattern matches the single separator in a-b, so Replace must substitute + to
            // give a+b.
            CraftValue separatorRegex = TypeRegistry.Instantiate("/regex", null);
            separatorRegex.SetVar("pattern", CraftValue.FromString("-"));
            if ((await interpreter.InvokeProcOnObject(separatorRegex, "Replace", new List<CraftValue> {
                    CraftValue.FromString("a-b"), CraftValue.FromString("+") })).ToString() != "a+b")
                throw new InvalidOperationException("Regex replacement failed.");
            // Split on the same pattern must yield two parts.
            CraftValue splitParts = await interpreter.InvokeProcOnObject(separatorRegex, "Split", new List<CraftValue> { CraftValue.FromString("a-b") });
            if (splitParts.Type != "list" || splitParts.ListItems.Count != 2)
                throw new InvalidOperationException("Regex splitting failed.");

            // Scale(2,4) sets a=2 and e=4; Invert must then change the same matrix so those become
            // their reciprocals 0.5 and 0.25.
            CraftValue invertedMatrix = TypeRegistry.Instantiate("/matrix", null);
            await interpreter.InvokeProcOnObject(invertedMatrix, "Scale", new List<CraftValue> { CraftValue.FromNumber(2), CraftValue.FromNumber(4) });
            await interpreter.InvokeProcOnObject(invertedMatrix, "Invert", new List<CraftValue>());
            if (Math.Abs((invertedMatrix.GetVar("a")?.ToNumber() ?? 0) - 0.5) > 0.0001
                || Math.Abs((invertedMatrix.GetVar("e")?.ToNumber() ?? 0) - 0.25) > 0.0001)
                throw new InvalidOperationException("Matrix inversion failed.");

            // lerp() keeps the type of vectors, pixlocs and matrices.
            CraftValue vectorStart = TypeRegistry.Instantiate("/vector", null);
            // Lerp at t=0.5 between x=0 and x=10 gives 5 and must keep the /vector type instead of
            // returning a number.
            vectorStart.SetVar("x", CraftValue.FromNumber(0));
            CraftValue vectorEnd = TypeRegistry.Instantiate("/vector", null);
            vectorEnd.SetVar("x", CraftValue.FromNumber(10));
            CraftValue vectorMiddle = BuiltinProcs.Execute("lerp", new List<CraftValue> { vectorStart, vectorEnd, CraftValue.FromNumber(0.5) });
            if (vectorMiddle.Type != "/vector" || vectorMiddle.GetVar("x")?.ToNumber() != 5)
                throw new InvalidOperationException("Typed vector lerp failed.");
            // step_x runs from 0 to 8, so the midpoint is 4, and the result must stay a /pixloc.
            CraftValue pixlocStart = TypeRegistry.Instantiate("/pixloc", null);
            pixlocStart.SetVar("step_x", CraftValue.FromNumber(0));
            CraftValue pixlocEnd = TypeRegistry.Instantiate("/pixloc", null);
            pixlocEnd.SetVar("step_x", CraftValue.FromNumber(8));
            CraftValue pixlocMiddle = BuiltinProcs.Execute("lerp", new List<CraftValue> { pixlocStart, pixlocEnd, CraftValue.FromNumber(0.5) });
            if (pixlocMiddle.Type != "/pixloc" || pixlocMiddle.GetVar("step_x")?.ToNumber() != 4)
                throw new InvalidOperationException("Typed pixloc lerp failed.");
            // matrixStart keeps its defaults. Lerp toward a=3 at 0.5 is expected to give 2, which
            // implies a default a of 1: 1 + (3 - 1) × 0.5 = 2.
            CraftValue matrixStart = TypeRegistry.Instantiate("/matrix", null);
            CraftValue matrixEnd = TypeRegistry.Instantiate("/matrix", null);
            matrixEnd.SetVar("a", CraftValue.FromNumber(3));
            CraftValue matrixMiddle = BuiltinProcs.Execute("lerp", new List<CraftValue> { matrixStart, matrixEnd, CraftValue.FromNumber(0.5) });
            if (matrixMiddle.Type != "/matrix" || matrixMiddle.GetVar("a")?.ToNumber() != 2)
                throw new InvalidOperationException("Typed matrix lerp failed.");

            // x, y and step_x set on a pixloc must read back unchanged.
            CraftValue pixloc = TypeRegistry.Instantiate("/pixloc", null);
            pixloc.SetVar("x", CraftValue.FromNumber(2));
            pixloc.SetVar("y", CraftValue.FromNumber(3));
            pixloc.SetVar("step_x", CraftValue.FromNumber(4));
            if (pixloc.GetVar("x")?.ToNumber() != 2 || pixloc.GetVar("y")?.ToNumber() != 3 || pixloc.GetVar("step_x")?.ToNumber() != 4)
                throw new InvalidOperationException("Pixloc typed surface failed.");
            // Copy must make a separate /pixloc with the same step_x.
            CraftValue pixlocCopy = await interpreter.InvokeProcOnObject(pixloc, "Copy", new List<CraftValue>());
            if (pixlocCopy.Type != "/pixloc" || pixlocCopy.GetVar("step_x")?.ToNumber() != 4 || ReferenceEquals(pixlocCopy, pixloc))
                throw new InvalidOperationException("Pixloc Copy failed.");

            // Registered turfs give headless distance, bounds and movement checks a map.
            WorldRegistry.Reset();
            // Reset clears the registry so only the turfs below define the map: (1,1), (2,1),
            // (3,1), (2,2) and (3,3), all on z 1.
            CraftValue headlessOrigin = TypeRegistry.Instantiate("/turf", null);
            headlessOrigin.SetVar("x", CraftValue.FromNumber(1));
            headlessOrigin.SetVar("y", CraftValue.FromNumber(1));
            headlessOrigin.SetVar("z", CraftValue.FromNumber(1));
            WorldRegistry.Register(headlessOrigin);
            for (int smokeX = 2; smokeX <= 3; smokeX++)
            {
                CraftValue smokeTurf = TypeRegistry.Instantiate("/turf", null);
                smokeTurf.SetVar("x", CraftValue.FromNumber(smokeX));
                smokeTurf.SetVar("y", CraftValue.FromNumber(1));
                smokeTurf.SetVar("z", CraftValue.FromNumber(1));
                WorldRegistry.Register(smokeTurf);
            }
            foreach (var smokeDiagonalTile in new[] { (X: 2, Y: 2), (X: 3, Y: 3) })
            {
                CraftValue smokeTurf = TypeRegistry.Instantiate("/turf", null);
                smokeTurf.SetVar("x", CraftValue.FromNumber(smokeDiagonalTile.X));
                smokeTurf.SetVar("y", CraftValue.FromNumber(smokeDiagonalTile.Y));
                smokeTurf.SetVar("z", CraftValue.FromNumber(1));
                WorldRegistry.Register(smokeTurf);
            }
            // pixelAtom stands on turf (1,1) with bound_x 4 and bound_y 5 and is registered like
            // the turfs.
            CraftValue pixelAtom = TypeRegistry.Instantiate("/obj", null);
            pixelAtom.SetVar("x", CraftValue.FromNumber(1));
            pixelAtom.SetVar("y", CraftValue.FromNumber(1));
            pixelAtom.SetVar("z", CraftValue.FromNumber(1));
            pixelAtom.SetVar("bound_x", CraftValue.FromNumber(4));
            pixelAtom.SetVar("bound_y", CraftValue.FromNumber(5));
            WorldRegistry.Register(pixelAtom);
            // pixloc(atom) must take its step offsets from the bounds, giving step_x 4 and step_y
            // 5.
            CraftValue worldPixLoc = BuiltinProcs.Execute("pixloc", new List<CraftValue> { pixelAtom });
            if (worldPixLoc.Type != "/pixloc" || worldPixLoc.GetVar("step_x")?.ToNumber() != 4
                || worldPixLoc.GetVar("step_y")?.ToNumber() != 5)
                throw new InvalidOperationException("Bound-aware atom.pixloc failed.");
            // bound_pixloc with anchor 10 must give the same 4, 5 offsets for this atom.
            CraftValue anchorPixLoc = BuiltinProcs.Execute("bound_pixloc", new List<CraftValue> { pixelAtom, CraftValue.FromNumber(10) });
            if (anchorPixLoc.Type != "/pixloc" || anchorPixLoc.GetVar("step_x")?.ToNumber() != 4
                || anchorPixLoc.GetVar("step_y")?.ToNumber() != 5)
                throw new InvalidOperationException("bound_pixloc anchor failed.");
            // Measured against itself, bounds_dist must be negative because the boxes overlap.
            if (BuiltinProcs.Execute("bounds_dist", new List<CraftValue> { pixelAtom, pixelAtom }).ToNumber() >= 0)
                throw new InvalidOperationException("bounds_dist overlap semantics failed.");
            // get_dist from an atom to itself must be -1, not 0.
            if (BuiltinProcs.Execute("get_dist", new List<CraftValue> { pixelAtom, pixelAtom }).ToNumber() != -1)
                throw new InvalidOperationException("get_dist identity semantics failed.");
            // outsideAtom sits at (99,99), where no turf is registered, and is not registered
            // itself, so get_dist to it must be positive infinity.
            CraftValue outsideAtom = TypeRegistry.Instantiate("/obj", null);
            outsideAtom.SetVar("x", CraftValue.FromNumber(99));
            outsideAtom.SetVar("y", CraftValue.FromNumber(99));
            outsideAtom.SetVar("z", CraftValue.FromNumber(1));
            if (!double.IsPositiveInfinity(BuiltinProcs.Execute("get_dist", new List<CraftValue> { pixelAtom, outsideAtom }).ToNumber()))
                throw new InvalidOperationException("get_dist off-map semantics failed.");

            // The mover starts on (1,1). Both world accessors point at the interpreter's world, so
            // movement sees the world whose maxx is changed next.
            CraftValue chebyshevMover = TypeRegistry.Instantiate("/mob", null);
            BuiltinProcs.WorldAccessor = () => world;
            WorldRegistry.WorldAccessor = () => world;
            chebyshevMover.SetVar("x", CraftValue.FromNumber(1));
            chebyshevMover.SetVar("y", CraftValue.FromNumber(1));
            chebyshevMover.SetVar("z", CraftValue.FromNumber(1));
            WorldRegistry.Register(chebyshevMover);
            // The current maxx is saved, or 255 when absent, and restored in the finally; setting
            // it to 3 makes x=3 the last column.
            CraftValue originalWorldMaximumX = world.GetVar("maxx") ?? CraftValue.FromNumber(255);
            world.SetVar("maxx", CraftValue.FromNumber(3));
            // The enter and exit hooks are saved and cleared so only the map bounds decide whether
            // a step succeeds.
            var savedEnterCheck = BuiltinProcs.EnterCheck;
            var savedExitCheck = BuiltinProcs.ExitCheck;
            try
            {
            BuiltinProcs.EnterCheck = null;
            BuiltinProcs.ExitCheck = null;
            // Direction 4 moves along +x, as the asserted positions show: 1 to 2, then 2 to 3. The
            // third step must return false because x=4 would exceed maxx 3.
            if (!BuiltinProcs.Execute("step", new List<CraftValue> { chebyshevMover, CraftValue.FromNumber(4) }).ToBool()
                || chebyshevMover.GetVar("x")?.ToNumber() != 2
                || !BuiltinProcs.Execute("step", new List<CraftValue> { chebyshevMover, CraftValue.FromNumber(4) }).ToBool()
                || chebyshevMover.GetVar("x")?.ToNumber() != 3
                || BuiltinProcs.Execute("step", new List<CraftValue> { chebyshevMover, CraftValue.FromNumber(4) }).ToBool())
                throw new InvalidOperationException("Movement boundary semantics failed.");
            // distanceStart is not registered. It stands at (1,1) and the destination at (3,1), a
            // Chebyshev distance of max(2,0) = 2, which already meets the minimum distance 2, so
            // walk_to must return false.
            CraftValue distanceStart = TypeRegistry.Instantiate("/mob", null);
            distanceStart.SetVar("x", CraftValue.FromNumber(1));
            distanceStart.SetVar("y", CraftValue.FromNumber(1));
            distanceStart.SetVar("z", CraftValue.FromNumber(1));
            CraftValue distanceDestination = TypeRegistry.Instantiate("/obj", null);
            distanceDestination.SetVar("x", CraftValue.FromNumber(3));
            distanceDestination.SetVar("y", CraftValue.FromNumber(1));
            distanceDestination.SetVar("z", CraftValue.FromNumber(1));
            if (BuiltinProcs.Execute("walk_to", new List<CraftValue> { distanceStart, distanceDestination, CraftValue.FromNumber(2) }).ToBool())
                throw new InvalidOperationException("Chebyshev walk_to distance semantics failed.");
            }
            finally
            {
                // Restores the hooks and maxx even when a movement check throws.
                BuiltinProcs.EnterCheck = savedEnterCheck;
                BuiltinProcs.ExitCheck = savedExitCheck;
                world.SetVar("maxx", originalWorldMaximumX);
            }

            // File and external-library values have portable simulated lifecycles.
            CraftValue fileValue = BuiltinProcs.Execute("file", new List<CraftValue> { CraftValue.FromString("smoke.dm") });
            // file() must produce a /file value whose RawValue keeps the given path text.
            if (fileValue.Type != "/file" || fileValue.RawValue?.ToString() != "smoke.dm")
                throw new InvalidOperationException("File typed value failed.");
            // The registered delegate returns how many arguments it received, which lets the call
            // check see exactly what was forwarded.
            BuiltinProcs.RegisterExternalFunction("smoke.dll", "smoke_proc",
                arguments => CraftValue.FromNumber(arguments.Count));
            try
            {
                CraftValue externalProc = BuiltinProcs.Execute("load_ext", new List<CraftValue> {
                    CraftValue.FromString("smoke.dll"), CraftValue.FromString("smoke_proc") });
                // load_ext must wrap the function as a /proc flagged external. call_ext with the
                // proc plus 1 and 2 must forward only those two, so the delegate returns 2.
                if (externalProc.Type != "/proc" || externalProc.GetVar("external")?.ToBool() != true
                    || BuiltinProcs.Execute("call_ext", new List<CraftValue> {
                        externalProc, CraftValue.FromNumber(1), CraftValue.FromNumber(2) }).ToNumber() != 2)
                    throw new InvalidOperationException("External proc load/call lifecycle failed.");
            }
            finally
            {
                // Unregistering in finally keeps the fake function from outliving this method.
                BuiltinProcs.UnregisterExternalFunction("smoke.dll", "smoke_proc");
            }

            // Missile overloads accept BYOND type paths while retaining typed visual state.
            CraftValue missileValue = BuiltinProcs.Execute("missile", new List<CraftValue> {
                CraftValue.FromString("/obj"), CraftValue.FromString("start"), CraftValue.FromString("end") });
            // missile given a type path and two endpoint strings must still yield a /missile with
            // visual true.
            if (missileValue.Type != "/missile" || missileValue.GetVar("visual")?.ToBool() != true)
                throw new InvalidOperationException("Missile typed value failed.");

            // Length-first newlist follows BYOND's dimension-order argument form.
            CraftValue filledList = BuiltinProcs.Execute("newlist", new List<CraftValue> { CraftValue.FromNumber(3) });
            // newlist(3) must give a list of three null entries.
            if (filledList.Type != "list" || filledList.ListItems.Count != 3
                || filledList.ListItems.Any(item => item.Type != "null"))
                throw new InvalidOperationException("Numeric newlist length form failed.");
            // A negative length must give an empty list rather than fail.
            CraftValue emptyNewList = BuiltinProcs.Execute("newlist", new List<CraftValue> { CraftValue.FromNumber(-1) });
            if (emptyNewList.Type != "list" || emptyNewList.ListItems.Count != 0)
                throw new InvalidOperationException("Negative newlist length form failed.");
            // newlist(2,3) takes dimensions outermost first: two rows, each a list of three nulls.
            CraftValue nestedList = BuiltinProcs.Execute("newlist", new List<CraftValue> {
                CraftValue.FromNumber(2), CraftValue.FromNumber(3) });
            if (nestedList.Type != "list" || nestedList.ListItems.Count != 2
                || nestedList.ListItems.Any(row => row.Type != "list" || row.ListItems.Count != 3
                    || row.ListItems.Any(item => item.Type != "null")))
                throw new InvalidOperationException("Multi-dimensional newlist form failed.");

            // Multi-base typesof() preserves categories without duplicating overlaps.
            CraftValue hierarchyPaths = BuiltinProcs.Execute("typesof", new List<CraftValue> {
                CraftValue.FromString("/atom"), CraftValue.FromString("/datum") });
            // typesof over two roots must include /atom/movable and /vector. Overlapping roots
            // must not produce the same path twice, so the case-insensitive distinct count must
            // equal the total.
            if (hierarchyPaths.Type != "list" || !hierarchyPaths.ListItems.Any(item => item.ToString().Equals("/atom/movable", StringComparison.OrdinalIgnoreCase))
                || !hierarchyPaths.ListItems.Any(item => item.ToString().Equals("/vector", StringComparison.OrdinalIgnoreCase))
                || hierarchyPaths.ListItems.Select(item => item.ToString()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != hierarchyPaths.ListItems.Count)
                throw new InvalidOperationException("Multi-base typesof form failed.");

            // Associative-only alists keep association semantics for values_dot and values_cut_over.
            CraftValue statList = BuiltinProcs.Execute("alist", new List<CraftValue> {
                CraftValue.FromString("score"), CraftValue.FromNumber(7) });
            // An alist is associative only, so positional index 1 returns null even though one
            // pair is stored.
            if (!statList.IsAlist || statList.GetIndex(CraftValue.FromString("score")).ToNumber() != 7
                || statList.GetIndex(CraftValue.FromNumber(1)).Type != "null")
                throw new InvalidOperationException("Associative-only alist semantics failed.");
            // values_dot multiplies values under matching keys and sums them. Only score is
            // shared, giving 7 × 3 = 21; other has no partner in statList and adds nothing.
            CraftValue weight = BuiltinProcs.Execute("alist", new List<CraftValue> {
                CraftValue.FromString("score"), CraftValue.FromNumber(3), CraftValue.FromString("other"), CraftValue.FromNumber(20) });
            if (BuiltinProcs.Execute("values_dot", new List<CraftValue> { statList, weight }).ToNumber() != 21)
                throw new InvalidOperationException("Associative values_dot semantics failed.");
            // values_cut_over with 10 must remove from weight itself the entry over the threshold
            // and return how many went: other (20) is removed, score (3) stays, count 1.
            if (BuiltinProcs.Execute("values_cut_over", new List<CraftValue> { weight, CraftValue.FromNumber(10) }).ToNumber() != 1
                || weight.ListAssociative.ContainsKey("other") || !weight.ListAssociative.ContainsKey("score"))
                throw new InvalidOperationException("Associative values_cut_over mutation/count semantics failed.");

            // Correct DM success values and list mutation semantics.
            CraftValue mutableList = CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("one"), CraftValue.FromString("two"), CraftValue.FromString("three") });
            // Cut(2,3) removes positions 2 up to but not including 3, so only two goes and three
            // moves to zero-based index 1; Cut returns null.
            if ((await interpreter.InvokeProcOnObject(mutableList, "Cut", new List<CraftValue> { CraftValue.FromNumber(2), CraftValue.FromNumber(3) })).Type != "null"
                || mutableList.ListItems.Count != 2 || mutableList.ListItems[1].ToString() != "three")
                throw new InvalidOperationException("List Cut mutation failed.");

            CraftValue mutableInsert = CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("a"), CraftValue.FromString("d") });
            // Insert at 2 with a list flattens b and c into place, giving a, b, c, d, and the
            // return value must be 4.
            var insertReturn = await interpreter.InvokeProcOnObject(mutableInsert, "Insert", new List<CraftValue> {
                CraftValue.FromNumber(2), CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("b"), CraftValue.FromString("c") }) });
            if (insertReturn.ToNumber() != 4
                || mutableInsert.ListItems.Count != 4 || mutableInsert.ListItems[2].ToString() != "c")
                throw new InvalidOperationException("List Insert flattening or return index failed.");

            CraftValue mutableRemove = CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("a"), CraftValue.FromString("b"), CraftValue.FromString("b") });
            // Remove with list(b) removes one b, taken from the end, so a, b remain and the result
            // is truthy.
            var removeReturn = await interpreter.InvokeProcOnObject(mutableRemove, "Remove", new List<CraftValue> {
                CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("b") }) });
            if (!removeReturn.ToBool() || mutableRemove.ListItems.Count != 2
                || mutableRemove.ListItems[1].ToString() != "b")
                throw new InvalidOperationException("List Remove flattening or reverse removal failed.");

            CraftValue removeAllList = CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("a"), CraftValue.FromString("b"), CraftValue.FromString("b"), CraftValue.FromString("c") });
            // RemoveAll with list(b, c) removes both b entries and the c, returning 3 and leaving
            // only a.
            var removeAllReturn = await interpreter.InvokeProcOnObject(removeAllList, "RemoveAll", new List<CraftValue> {
                CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("b"), CraftValue.FromString("c") }) });
            if (removeAllReturn.ToNumber() != 3 || removeAllList.ListItems.Count != 1
                || removeAllList.ListItems[0].ToString() != "a")
                throw new InvalidOperationException("List RemoveAll flattening or count failed.");

            CraftValue rangeFindList = CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("x"), CraftValue.FromString("target"),
                CraftValue.FromString("target") });
            // Find from 3 with end 4 skips the target at position 2 and returns 3.
            var rangeFindReturn = await interpreter.InvokeProcOnObject(rangeFindList, "Find", new List<CraftValue> {
                CraftValue.FromString("target"), CraftValue.FromNumber(3), CraftValue.FromNumber(4) });
            if (rangeFindReturn.ToNumber() != 3)
                throw new InvalidOperationException("List Find range semantics failed.");

            CraftValue spliceList = CraftValue.FromList(new List<CraftValue> {
                CraftValue.FromString("a"), CraftValue.FromString("b"), CraftValue.FromString("e") });
            // Splice(2, 4, list(c, d)) replaces positions 2 and 3 (b and e) with c and d, leaving
            // a, c, d, and returns null.
            var spliceReturn = await interpreter.InvokeProcOnObject(spliceList, "Splice", new List<CraftValue> {
                CraftValue.FromNumber(2), CraftValue.FromNumber(4),
                CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("c"), CraftValue.FromString("d") }) });
            if (spliceReturn.Type != "null" || spliceList.ListItems.Count != 3
                || spliceList.ListItems[2].ToString() != "d")
                throw new InvalidOperationException("List Splice flattening or mutation failed.");

            CraftValue joinList = CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("a"), CraftValue.FromString("b"),
                CraftValue.FromString("c") });
            // Join with range 2 to 4 joins only positions 2 and 3, giving b,c.
            if ((await interpreter.InvokeProcOnObject(joinList, "Join", new List<CraftValue> {
                    CraftValue.FromString(","), CraftValue.FromNumber(2), CraftValue.FromNumber(4) })).ToString() != "b,c")
                throw new InvalidOperationException("List Join range semantics failed.");

            CraftValue swapList = CraftValue.FromList(new List<CraftValue> { CraftValue.FromString("left"), CraftValue.FromString("right") });
            // Swap(1,2) must exchange the two entries in place and return null.
            if ((await interpreter.InvokeProcOnObject(swapList, "Swap", new List<CraftValue> {
                    CraftValue.FromNumber(1), CraftValue.FromNumber(2) })).Type != "null"
                || swapList.ListItems[0].ToString() != "right" || swapList.ListItems[1].ToString() != "left")
                throw new InvalidOperationException("List Swap return or mutation semantics failed.");
        }

        /// <summary>
        /// Scripted database adapter, installed only during the database checks. Open hands back a
        /// placeholder object, Execute reports one affected row, and every query exposes one column
        /// named value holding ok. Every error output is set to an empty string.
        /// </summary>
        private sealed class SmokeDatabaseAdapter : IByondDatabaseAdapter
        {
            /// <summary>
            /// Per-query cursor flag: false before the first NextRow and after Reset, true once the
            /// single row has been produced.
            /// </summary>
            private sealed class QueryState { public bool AtRow; }
            /// <summary>
            /// connectionString is ignored, and a new plain object serves as the connection handle.
            /// </summary>
            public object Open(string connectionString, out string error) { error = ""; return new object(); }
            public bool Close(object connection, out string error) { error = ""; return true; }
            /// <summary>
            /// Each query gets its own QueryState so cursors do not interfere; the text and
            /// parameters are ignored.
            /// </summary>
            public object CreateQuery(object connection, string text, IReadOnlyList<CraftValue> parameters, out string error)
            { error = ""; return new QueryState(); }
            public bool Execute(object query, out int rowsAffected, out string error)
            { rowsAffected = 1; error = ""; return true; }
            /// <summary>
            /// Yields the one row on the first call, then returns false with an empty row
            /// dictionary until Reset.
            /// </summary>
            public bool NextRow(object query, out IReadOnlyDictionary<string, CraftValue> row, out string error)
            {
                // The cast expects a handle made by CreateQuery above.
                var state = (QueryState)query;
                error = "";
                if (state.AtRow)
                {
                    row = new Dictionary<string, CraftValue>();
                    return false;
                }
                state.AtRow = true;
                row = new Dictionary<string, CraftValue> { ["value"] = CraftValue.FromString("ok") };
                return true;
            }
            public IReadOnlyList<string> Columns(object query) => new[] { "value" };
            /// <summary>
            /// Any name other than value yields a null value.
            /// </summary>
            public CraftValue GetColumn(object query, string name) => name == "value" ? CraftValue.FromString("ok") : CraftValue.Null();
            /// <summary>
            /// Returns the fixed row whatever the cursor position.
            /// </summary>
            public IReadOnlyDictionary<string, CraftValue> GetRowData(object query) => new Dictionary<string, CraftValue>
            { ["value"] = CraftValue.FromString("ok") };
            /// <summary>
            /// Clearing AtRow lets NextRow produce the row again.
            /// </summary>
            public void Reset(object query) => ((QueryState)query).AtRow = false;
        }
    }
}
