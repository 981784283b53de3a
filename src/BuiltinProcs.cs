/*
 * Implements the file, dialog, shell, matrix and savefile built-ins of the DM interpreter. Each
 * Execute method takes the evaluated argument list and returns a CraftValue, and most failures
 * come back as null, false, empty text or an empty list instead of an exception. The handle procs
 * share the _openFiles dictionary: fopen stores a stream under a new handle string, fread and
 * fwrite look it up under a lock, and fclose closes and removes it. The dialog procs do nothing
 * unless AlertCallback or InputCallback is set. Savefile methods first merge stored data from
 * SavefileService into the savefile's associative list, then dispatch on the method name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace codelanguage
{
    /// <summary>
    /// Static helpers for executing built-in DM procedures.
    /// </summary>
    public static partial class BuiltinProcs
    {
        /// <summary>
        /// Implements DM params2list. A URL query string with repeated values becomes an
        /// associative list; duplicate keys append to a list value.
        /// </summary>
        private static CraftValue ExecuteParams2list(List<CraftValue> args)
        {
            // With no argument the result is an empty list, the same as for blank text.
            if (args.Count == 0) {
                return CraftValue.FromList(null);
            }

            string text = args[0].ToString();
            CraftValue result = CraftValue.FromList(null);
            if (string.IsNullOrWhiteSpace(text)) {
                return result;
            }

            // Both '&' and ';' separate pairs, and empty segments such as those from "a=1&&b=2"
            // are dropped.
            foreach (string pair in text.Split(['&', ';'], StringSplitOptions.RemoveEmptyEntries)) {
                // A pair with no '=' uses its whole text as both key and value, so "flag" becomes
                // flag = "flag".
                int separator = pair.IndexOf('=');
                string rawKey = separator < 0 ? pair : pair[..separator];
                string rawValue = separator < 0 ? pair : pair[(separator + 1)..];
                // '+' becomes a space before percent-decoding, so an encoded "%2B" still decodes
                // to a literal plus.
                string key = Uri.UnescapeDataString(rawKey.Replace("+", " "));
                var value = CraftValue.FromString(Uri.UnescapeDataString(rawValue.Replace("+", " ")));

                // Repeated keys build up a list: for "a=1&a=2&a=3", the first pair stores "1", the
                // second wraps it into the list [1, 2], and the third adds to that list to give
                // [1, 2, 3].
                if (result.ListAssociative.TryGetValue(key, out var existing)) {
                    // Decoded values are always text, so a list value here can only come from an
                    // earlier repeat of the same key.
                    if (existing.Type == "list") {
                        existing.ListItems.Add(value);
                    }
                    else {
                        result.ListAssociative[key] = CraftValue.FromList([existing, value]);
                    }
                }
                else {
                    // The key joins ListItems only the first time it is seen, so key order follows
                    // first appearance and no key appears twice.
                    result.ListItems.Add(CraftValue.FromString(key));
                    result.ListAssociative[key] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// EscapeDataString encodes a space as %20, which is then rewritten to '+' to match the
        /// form encoding that params2list decodes.
        /// </summary>
        private static string EncodeParam(string value)
        {
            return Uri.EscapeDataString(value).Replace("%20", "+", StringComparison.OrdinalIgnoreCase);
        }

        private static string ParameterText(CraftValue value)
        {
            // A value whose type starts with "/" is an object path type, and its text comes from
            // ExecuteRef instead of its own ToString.
            return value.Type.StartsWith("/", StringComparison.Ordinal) ? ExecuteRef([value]).ToString() : value.ToString();
        }

        /// <summary>
        /// Implements DM sort(): sorts a list in place, optionally with a lambda comparator.
        /// Returns the list.
        /// </summary>
        private static CraftValue ExecuteSort(List<CraftValue> args)
        {
            // With no arguments an empty list is returned, and a non-list first argument is
            // returned unchanged.
            if (args.Count == 0) {
                return CraftValue.FromList(null);
            }

            var target = args[0];
            if (target.Type != "list") {
                return target;
            }

            // Sorting a copy means the target's items are replaced only after the sort finishes,
            // so a comparator that throws leaves the list as it was.
            var sorted = new List<CraftValue>(target.ListItems);
            if (args.Count > 1 && args[1].Type == "/proc" && args[1].IsLambda) {
                var comparator = args[1];
                // The lambda's numeric result is cut down to -1, 0 or 1, so a return of 3.7 counts
                // as "greater" and -0.2 as "less". List.Sort is not stable, so items that compare
                // equal may change order.
                sorted.Sort((left, right) => Math.Sign(CurrentContext!.Interpreter!.ExecuteLambdaForVm(
                    comparator,
                    [left, right],
                    comparator.LambdaEnv).ToNumber()));
            }
            else {
                // Without a lambda comparator, items are ordered by CompareListValues.
                sorted.Sort(CompareListValues);
            }

            // The list is refilled in place, so every other reference to the same list sees the
            // sorted order.
            target.ListItems.Clear();
            target.ListItems.AddRange(sorted);
            return target;
        }

        /// <summary>Opens a file handle in the stream dictionary and returns a filehandle string.</summary>
        private static CraftValue ExecuteFopen(List<CraftValue> args)
        {
            if (args.Count < 2) {
                return CraftValue.Null();
            }

            string path = args[0].ToString();
            // The mode is lowercased, so "R", "Read" and "r" behave the same, and any mode other
            // than read, write or append returns null.
            string mode = args[1].ToString().ToLower();

            if (mode == "r" || mode == "read") {
                // Read mode needs an existing file and returns null otherwise. FileShare.ReadWrite
                // lets other writers keep the file open.
                if (File.Exists(path)) {
                    // The handle is a GUID in "N" format, 32 hex digits without dashes, and it is
                    // the only way the script refers to the stream.
                    var handle = Guid.NewGuid().ToString("N");
                    var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    lock (_openFiles) {
                        _openFiles[handle] = stream;
                    }

                    return CraftValue.FromString(handle);
                }
            }
            else if (mode == "w" || mode == "write") {
                try {
                    var handle = Guid.NewGuid().ToString("N");
                    // FileMode.Create truncates an existing file or creates a new one.
                    // FileShare.None keeps other opens out until fclose.
                    var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                    lock (_openFiles) {
                        _openFiles[handle] = stream;
                    }

                    return CraftValue.FromString(handle);
                }
                catch { }
            }
            else if (mode == "a" || mode == "append") {
                try {
                    var handle = Guid.NewGuid().ToString("N");
                    // FileMode.Append starts writing at the end of the file, and other readers may
                    // still open the file.
                    var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                    lock (_openFiles) {
                        _openFiles[handle] = stream;
                    }

                    return CraftValue.FromString(handle);
                }
                catch { }
            }

            return CraftValue.Null();
        }

        /// <summary>Closes an open filehandle and removes it from the stream dictionary.</summary>
        private static CraftValue ExecuteFclose(List<CraftValue> args)
        {
            if (args.Count == 0) {
                return CraftValue.Null();
            }

            // An unknown handle returns null, and a known one returns true.
            string handle = args[0].ToString();
            lock (_openFiles) {
                if (_openFiles.TryGetValue(handle, out var stream)) {
                    // An error while closing is ignored and the handle is still removed, so it can
                    // never be closed twice.
                    try { stream.Close(); } catch { }
                    _openFiles.Remove(handle);
                    return CraftValue.FromBool(true);
                }
            }

            return CraftValue.Null();
        }

        /// <summary>
        /// Reads up to 1 MB from an open filehandle as text; otherwise treats the argument
        /// as a path and reads the whole file.
        /// </summary>
        private static CraftValue ExecuteFread(List<CraftValue> args)
        {
            if (args.Count == 0) {
                return CraftValue.FromString("");
            }

            string handle = args[0].ToString();
            lock (_openFiles) {
                if (_openFiles.TryGetValue(handle, out var stream)) {
                    try {
                        // Reads from the current position to the end, capped at 1,048,576 bytes: a
                        // 3 MB file read from position 0 returns the first 1 MB, and the stream
                        // advances so the next call returns the next 1 MB.
                        var length = Math.Min(Math.Max(0L, stream.Length - stream.Position), 1024L * 1024L);
                        var buffer = new byte[length];
                        int read = stream.Read(buffer, 0, buffer.Length);
                        return CraftValue.FromString(System.Text.Encoding.UTF8.GetString(buffer, 0, read));
                    }
                    catch { }
                }
            }

            // When the argument is not an open handle, or reading it threw, the same string is
            // used as a file path and the whole file is read without the 1 MB cap.
            string path = handle;
            try {
                if (File.Exists(path)) {
                    return CraftValue.FromString(File.ReadAllText(path));
                }
            }
            catch { }

            return CraftValue.FromString("");
        }

        /// <summary>Writes text to an open filehandle at the current position, overwriting.</summary>
        private static CraftValue ExecuteFwrite(List<CraftValue> args)
        {
            // Returns false for an unknown handle or any write error, for example a handle opened
            // for reading.
            if (args.Count < 2) {
                return CraftValue.Null();
            }

            string handle = args[0].ToString();
            string text = args[1].ToString();

            lock (_openFiles) {
                if (_openFiles.TryGetValue(handle, out var stream)) {
                    try {
                        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
                        // The stream length is set to end exactly after the new bytes, so older
                        // content past that point is dropped: with a 100-byte file at position 10,
                        // writing 5 bytes leaves a 15-byte file.
                        stream.SetLength(stream.Position + bytes.Length);
                        stream.Write(bytes, 0, bytes.Length);
                        // Each write is flushed, so the data reaches the file before fclose.
                        stream.Flush();
                        return CraftValue.FromBool(true);
                    }
                    catch { }
                }
            }

            return CraftValue.FromBool(false);
        }

        /// <summary>Deletes a file by path; returns true if the file was deleted.</summary>
        private static CraftValue ExecuteFdel(List<CraftValue> args)
        {
            if (args.Count == 0) {
                return CraftValue.FromBool(false);
            }

            string path = args[0].ToString();
            try {
                // A file at the path is deleted first. A directory is only considered when the
                // path ends in '/' or '\', so "dir" without a trailing separator returns false
                // even when that directory exists.
                if (File.Exists(path)) {
                    File.Delete(path);
                    return CraftValue.FromBool(true);
                }

                if (path.EndsWith("/", StringComparison.Ordinal) || path.EndsWith("\\", StringComparison.Ordinal)) {
                    if (Directory.Exists(path)) {
                        // Directories are deleted recursively, contents included.
                        Directory.Delete(path, true);
                        return CraftValue.FromBool(true);
                    }
                }
            }
            catch { }

            return CraftValue.FromBool(false);
        }

        /// <summary>Copies a file or directory tree from one path to another; returns true on success.</summary>
        private static CraftValue ExecuteFcopy(List<CraftValue> args)
        {
            if (args.Count < 2) {
                return CraftValue.FromBool(false);
            }

            try {
                string source = args[0].ToString();
                string destination = args[1].ToString();
                const bool overwrite = true;

                // A directory tree is copied only when both paths end in a separator and the
                // source directory exists. Every other case is treated as a single-file copy.
                if (EndsWithDirectorySeparator(source)
                    && EndsWithDirectorySeparator(destination)
                    && Directory.Exists(source)) {
                    CopyDirectory(source, destination, overwrite);
                    return CraftValue.FromBool(true);
                }

                // The destination's parent directories are created first so that a copy into a new
                // folder works. Existing destination files are overwritten.
                var parent = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(parent)) {
                    Directory.CreateDirectory(parent);
                }

                File.Copy(source, destination, overwrite);
                return CraftValue.FromBool(true);
            }
            catch { }

            return CraftValue.FromBool(false);
        }

        private static bool EndsWithDirectorySeparator(string path)
        {
            return path.EndsWith("/", StringComparison.Ordinal)
                || path.EndsWith("\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// Creates the destination, copies the files at this level, then recurses into each
        /// subdirectory depth-first. Files already in the destination that are not in the source
        /// are kept.
        /// </summary>
        private static void CopyDirectory(string source, string destination, bool overwrite)
        {
            Directory.CreateDirectory(destination);

            foreach (string file in Directory.GetFiles(source)) {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite);
            }

            foreach (string directory in Directory.GetDirectories(source)) {
                CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)), overwrite);
            }
        }

        /// <summary>Renames a file from one path to another; returns true on success.</summary>
        private static CraftValue ExecuteFkiss(List<CraftValue> args)
        {
            if (args.Count < 2) {
                return CraftValue.FromBool(false);
            }

            try {
                // File.Move without an overwrite flag throws when the destination already exists,
                // and that case returns false.
                File.Move(args[0].ToString(), args[1].ToString());
                return CraftValue.FromBool(true);
            }
            catch { }

            return CraftValue.FromBool(false);
        }

        /// <summary>Moves a file or directory from one path to another; returns true on success.</summary>
        private static CraftValue ExecuteFmove(List<CraftValue> args)
        {
            if (args.Count < 2) {
                return CraftValue.FromBool(false);
            }

            try {
                string source = args[0].ToString();
                string destination = args[1].ToString();
                // Directory.Exists decides between moving a directory and moving a file, so a
                // source path needs no trailing separator here.
                if (Directory.Exists(source)) {
                    Directory.Move(source, destination);
                }
                else {
                    File.Move(source, destination);
                }

                return CraftValue.FromBool(true);
            }
            catch { }

            return CraftValue.FromBool(false);
        }

        /// <summary>Lists files and subdirectories of a directory as a list of filenames.</summary>
        private static CraftValue ExecuteFiles(List<CraftValue> args)
        {
            if (args.Count == 0) {
                return CraftValue.FromList(null);
            }

            string path = args[0].ToString();
            var result = CraftValue.FromList(null);

            try {
                if (Directory.Exists(path)) {
                    // Subdirectories come first, each with a trailing '/', then plain file names.
                    // A missing path or a listing error gives an empty list.
                    foreach (var dir in Directory.GetDirectories(path)) {
                        result.ListItems.Add(CraftValue.FromString(Path.GetFileName(dir) + "/"));
                    }

                    foreach (var file in Directory.GetFiles(path)) {
                        result.ListItems.Add(CraftValue.FromString(Path.GetFileName(file)));
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>file2text(path) — reads a file and returns its full text content.</summary>
        private static CraftValue ExecuteFile2Text(List<CraftValue> args)
        {
            if (args.Count == 0) {
                return CraftValue.FromString("");
            }

            string path = args[0].ToString();
            try {
                if (File.Exists(path)) {
                    // throwOnInvalidBytes makes a file that is not valid UTF-8 throw. The catch
                    // below turns that into empty text.
                    var utf8 = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
                    string text = File.ReadAllText(path, utf8);
                    // Strip a leading BOM only.
                    if (text.Length > 0 && text[0] == '\uFEFF') {
                        // Only one leading U+FEFF is removed, and any later ones stay in the text.
                        text = text[1..];
                    }

                    return CraftValue.FromString(text);
                }
            }
            catch { }

            return CraftValue.FromString("");
        }

        /// <summary>text2file(text, path) — appends text to a file (creates the file if needed).</summary>
        private static CraftValue ExecuteText2File(List<CraftValue> args)
        {
            if (args.Count < 2) {
                return CraftValue.FromBool(false);
            }

            try {
                // The text comes first and the path second. The file is created if needed but its
                // directory is not, so a missing folder gives false.
                File.AppendAllText(args[1].ToString(), args[0].ToString());
                return CraftValue.FromBool(true);
            }
            catch { }

            return CraftValue.FromBool(false);
        }

        /// <summary>Lists subdirectories of a directory as a list of dirnames.</summary>
        private static CraftValue ExecuteAlldirs(List<CraftValue> args)
        {
            if (args.Count == 0) {
                return CraftValue.FromList(null);
            }

            string path = args[0].ToString();
            var result = CraftValue.FromList(null);

            try {
                if (Directory.Exists(path)) {
                    // Only directory names are returned, each with a trailing '/'. Files are left
                    // out.
                    foreach (var dir in Directory.GetDirectories(path)) {
                        result.ListItems.Add(CraftValue.FromString(Path.GetFileName(dir) + "/"));
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>Returns true if a directory exists at the given path.</summary>
        private static CraftValue ExecuteCddir(List<CraftValue> args)
        {
            if (args.Count == 0) {
                return CraftValue.FromBool(false);
            }

            try {
                // Only reports whether the directory exists. The process working directory is not
                // changed.
                if (Directory.Exists(args[0].ToString())) {
                    return CraftValue.FromBool(true);
                }
            }
            catch { }

            return CraftValue.FromBool(false);
        }

        /// <summary>
        /// Implements the core BYOND DM alert() Builtin.
        /// When a UI AlertCallback is wired, triggers the modal dialog.
        /// Otherwise, returns Null.
        /// </summary>
        private static CraftValue ExecuteAlert(List<CraftValue> args)
        {
            if (AlertCallback == null) {
                return CraftValue.Null();
            }

            // When there are two or more arguments and the first is not text, the first is skipped
            // as the recipient. For alert(usr, "Hi"), the message is "Hi", the title "Alert" and
            // the one button "OK".
            int offset = args.Count >= 2 && args[0].Type != "text" ? 1 : 0;
            string message = offset < args.Count ? args[offset].ToString() : "";
            // Missing or null arguments fall back to the defaults, and the second and third
            // buttons are left out when not given.
            string title = offset + 1 < args.Count && args[offset + 1].Type != "null" ? args[offset + 1].ToString() : "Alert";
            string button1 = offset + 2 < args.Count && args[offset + 2].Type != "null" ? args[offset + 2].ToString() : "OK";
            string? button2 = offset + 3 < args.Count && args[offset + 3].Type != "null" ? args[offset + 3].ToString() : null;
            string? button3 = offset + 4 < args.Count && args[offset + 4].Type != "null" ? args[offset + 4].ToString() : null;

            // The callback returns the label of the chosen button, or null, which becomes a DM
            // null.
            string? result = AlertCallback(message, title, button1, button2, button3);

            if (result == null) {
                return CraftValue.Null();
            }

            return CraftValue.FromString(result);
        }

        /// <summary>
        /// Implements the core BYOND DM prompt() Builtin.
        /// When a UI InputCallback is wired, triggers the modal dialog.
        /// Otherwise, returns Null.
        /// </summary>
        private static CraftValue ExecutePrompt(List<CraftValue> args)
        {
            if (InputCallback == null) {
                return CraftValue.Null();
            }

            // Unlike alert and input, prompt never skips a leading recipient, and its title is
            // always "Prompt".
            string message = args.Count > 0 ? args[0].ToString() : "Enter value:";
            string defaultValue = args.Count >= 2 ? args[1].ToString() : "";

            string? result = InputCallback(message, "Prompt", defaultValue);

            if (result == null) {
                return CraftValue.Null();
            }

            return CraftValue.FromString(result);
        }

        /// <summary>
        /// Implements the core BYOND DM input() Builtin.
        /// When a UI InputCallback is wired, triggers the modal dialog.
        /// Otherwise, returns Null.
        /// </summary>
        private static CraftValue ExecuteInput(List<CraftValue> args) => ExecuteInput(args, null, null);

        /// <summary>
        /// Entry point for input() calls that carry an "as" type mask and/or a choices list. Plain
        /// input() passes null for both and gets back the raw text.
        /// </summary>
        internal static CraftValue ExecuteInputFiltered(List<CraftValue> args, string typePath, CraftValue choices)
        {
            return ExecuteInput(args, typePath, choices);
        }

        private static CraftValue ExecuteInput(List<CraftValue> args, string typePath, CraftValue choices)
        {
            if (InputCallback == null) {
                return CraftValue.Null();
            }

            // Skips a leading non-text recipient argument in the same way as alert.
            int offset = args.Count >= 2 && args[0].Type != "text" ? 1 : 0;
            string message = offset < args.Count ? args[offset].ToString() : "";
            string label = offset + 1 < args.Count && args[offset + 1].Type != "null" ? args[offset + 1].ToString() : "Input";
            string defaultValue = offset + 2 < args.Count && args[offset + 2].Type != "null" ? args[offset + 2].ToText() : "";

            string? result = InputCallback(message, label, defaultValue);

            if (result == null) {
                return CraftValue.Null();
            }

            // With a choices list, the reply is first looked up as an associative key and mapped
            // to its value. Otherwise it is compared with the text of every item and associative
            // value, and null is returned when nothing matches or the type mask rejects the match.
            if (choices != null && choices.Type == "list") {
                if (choices.ListAssociative.TryGetValue(result, out var keyMappedValue)) {
                    return IsInputValueAllowed(keyMappedValue, typePath) ? keyMappedValue : CraftValue.Null();
                }

                var matched = choices.ListItems.Concat(choices.ListAssociative.Values)
                    .FirstOrDefault(item => string.Equals(item.ToText(), result, StringComparison.Ordinal)); // an object by its name
                return matched != null && IsInputValueAllowed(matched, typePath) ? matched : CraftValue.Null();
            }

            // An empty reply becomes null when the mask includes "null", and this check runs
            // before the number check.
            if (HasInputType(typePath, "null") && result.Length == 0) {
                return CraftValue.Null();
            }

            // For "num|null", the reply "12.5" gives 12.5 and "" gives null. "abc" also gives null
            // unless the mask also allows text or anything.
            if (HasInputType(typePath, "num")) {
                if (double.TryParse(result, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double doubleValue)) {
                    return CraftValue.FromNumber(doubleValue);
                }
                if (!HasInputType(typePath, "text") && !HasInputType(typePath, "anything")) {
                    return CraftValue.Null();
                }
            }

            // Text is returned only with no mask or a text-like or anything mask. A mask such as
            // "mob" alone with no choices list always returns null.
            return typePath == null || HasInputType(typePath, "text") || HasInputType(typePath, "message")
                || HasInputType(typePath, "command_text") || HasInputType(typePath, "password")
                || HasInputType(typePath, "anything")
                ? CraftValue.FromString(result) : CraftValue.Null();
        }

        /// <summary>
        /// A blank mask or "anything" allows every value. Otherwise the mask is split on '|' and
        /// the value passes if any one part accepts it.
        /// </summary>
        private static bool IsInputValueAllowed(CraftValue value, string typePath)
        {
            if (string.IsNullOrWhiteSpace(typePath) || typePath == "anything" || typePath == "/anything") {
                return true;
            }

            return typePath.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(type => IsSingleInputValueAllowed(value, type));
        }

        private static bool IsSingleInputValueAllowed(CraftValue value, string typePath)
        {
            // Names are matched case-sensitively after the leading slashes are removed. Any other
            // name is checked as a type path, adding a leading '/' when missing.
            switch (typePath.TrimStart('/')) {
                case "null": return value.Type == "null";
                case "num": return value.Type == "num";
                case "text": case "message": case "command_text": case "password": return value.Type == "text";
                case "file": return TypeRegistry.IsSubtypeOf(value.Type, "/file");
                case "icon": return TypeRegistry.IsSubtypeOf(value.Type, "/icon");
                case "sound": return TypeRegistry.IsSubtypeOf(value.Type, "/sound");
                case "mob": return TypeRegistry.IsSubtypeOf(value.Type, "/mob");
                case "obj": return TypeRegistry.IsSubtypeOf(value.Type, "/obj");
                case "turf": return TypeRegistry.IsSubtypeOf(value.Type, "/turf");
                case "area": return TypeRegistry.IsSubtypeOf(value.Type, "/area");
                default: return TypeRegistry.IsSubtypeOf(value.Type, typePath.StartsWith('/') ? typePath : "/" + typePath);
            }
        }

        /// <summary>
        /// Unlike the switch above, this comparison ignores case and leading slashes, so "/NUM"
        /// matches "num". A null mask has no types.
        /// </summary>
        private static bool HasInputType(string typePath, string type) =>
            typePath != null && typePath.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(candidate => candidate.TrimStart('/').Equals(type, StringComparison.OrdinalIgnoreCase));

        // ── Shell ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Implements DM shell(command).
        /// Runs the command through the system shell only when the context is trusted and the
        /// shell authorization callback approves it; returns the exit code, or null otherwise.
        /// </summary>
        private static CraftValue ExecuteShell(List<CraftValue> args)
        {
            var context = CurrentContext;
            // With a context whose TrustedMode is false, shell() returns false for the no-argument
            // query and null for a command. A null context skips this check.
            if (context?.TrustedMode == false) {
                return args.Count == 0
                    ? CraftValue.FromBool(false)
                    : CraftValue.Null();
            }

            var authorize = context?.ShellAuthorization;
            if (args.Count == 0) {
                // Without arguments, the call only asks whether the authorization callback
                // approves an empty command and returns that as a bool. No callback means false.
                return CraftValue.FromBool(authorize?.Invoke(string.Empty) == true);
            }

            string command = args[0].ToString();
            // The command runs only when a ShellAuthorization callback exists and returns true.
            // Otherwise the result is null.
            if (authorize?.Invoke(command) != true) {
                return CraftValue.Null();
            }

            try {
                var startInfo = new System.Diagnostics.ProcessStartInfo {
                    FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // The command is passed as one argument after /c or -c, so the shell parses the
                // whole string.
                startInfo.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
                startInfo.ArgumentList.Add(command);

                var process = System.Diagnostics.Process.Start(startInfo);
                if (process is null) {
                    return CraftValue.Null();
                }

                // The call blocks until the process exits, and the exit code is the result. Any
                // start failure returns null.
                process.WaitForExit();
                return CraftValue.FromNumber(process.ExitCode);
            }
            catch {
                return CraftValue.Null();
            }
        }

        // ── Matrix ────────────────────────────────────────────────────────────

        /// <summary>
        /// Implements the DM /matrix constructor.
        /// Supports: identity, copying a matrix, typed transforms (type 1, 2, 3), 6- and 9-value
        /// forms and a uniform scale. Returns a '/matrix' CraftValue.
        /// </summary>
        private static CraftValue ExecuteMatrix(List<CraftValue> args)
        {
            // The matrix starts as identity so that any form that sets only some fields leaves the
            // rest at identity values.
            var m = new CraftValue("/matrix");
            // Identity by default
            SetMatrixIdentity(m);

            // A single matrix argument is copied field by field, so changes to the new matrix do
            // not affect the source.
            if (args.Count == 1 && TypeRegistry.IsSubtypeOf(args[0].Type, "/matrix")) {
                CopyMatrix(m, args[0]);
                return m;
            }

            // With two or three arguments the last one picks the transform. A value other than 1,
            // 2 or 3 falls through to the branches below, where args[0] becomes a uniform scale.
            if (args.Count >= 2 && args.Count <= 3) {
                // matrix(a, [b,] transformType)
                int type = (int)args[args.Count - 1].ToNumber();
                if (type == 1) {
                    // matrix(x, [y,] 1): sets a and e
                    double x = args[0].ToNumber();
                    // With two arguments, x is used for both axes: matrix(2, 1) gives a = 2 and e
                    // = 2.
                    double y = args.Count == 3 ? args[1].ToNumber() : x;
                    m.SetVar("a", CraftValue.FromNumber(x));
                    m.SetVar("e", CraftValue.FromNumber(y));
                    return m;
                } else if (type == 2) {
                    // matrix(angle, [,] 2): rotation
                    double angleDegrees = args[0].ToNumber();
                    // The angle is in degrees. For 90, cos is 0 and sin is 1, so a = 0, b = 1, d =
                    // -1 and e = 0.
                    double angleRadians = angleDegrees * Math.PI / 180d;
                    double cos = Math.Cos(angleRadians);
                    double sin = Math.Sin(angleRadians);
                    m.SetVar("a", CraftValue.FromNumber(cos));
                    m.SetVar("b", CraftValue.FromNumber(sin));
                    m.SetVar("d", CraftValue.FromNumber(-sin));
                    m.SetVar("e", CraftValue.FromNumber(cos));
                    return m;
                } else if (type == 3) {
                    // matrix(x, [y,] 3): sets c and f
                    double sx = args[0].ToNumber();
                    // Type 3 sets c and f, the offset fields, and y again defaults to x when given
                    // two arguments.
                    double sy = args.Count == 3 ? args[1].ToNumber() : sx;
                    m.SetVar("c", CraftValue.FromNumber(sx));
                    m.SetVar("f", CraftValue.FromNumber(sy));
                    return m;
                }
            }

            // The 9-value form also sets g, h and i, which the identity and copy steps never set.
            if (args.Count >= 9) {
                // matrix(a,b,c,d,e,f,g,h,i) - absolute 9-value
                m.SetVar("a", CraftValue.FromNumber(args[0].ToNumber()));
                m.SetVar("b", CraftValue.FromNumber(args[1].ToNumber()));
                m.SetVar("c", CraftValue.FromNumber(args[2].ToNumber()));
                m.SetVar("d", CraftValue.FromNumber(args[3].ToNumber()));
                m.SetVar("e", CraftValue.FromNumber(args[4].ToNumber()));
                m.SetVar("f", CraftValue.FromNumber(args[5].ToNumber()));
                m.SetVar("g", CraftValue.FromNumber(args[6].ToNumber()));
                m.SetVar("h", CraftValue.FromNumber(args[7].ToNumber()));
                m.SetVar("i", CraftValue.FromNumber(args[8].ToNumber()));
            } else if (args.Count >= 6) {
                // matrix(a,b,c,d,e,f) - absolute 6-value
                m.SetVar("a", CraftValue.FromNumber(args[0].ToNumber()));
                m.SetVar("b", CraftValue.FromNumber(args[1].ToNumber()));
                m.SetVar("c", CraftValue.FromNumber(args[2].ToNumber()));
                m.SetVar("d", CraftValue.FromNumber(args[3].ToNumber()));
                m.SetVar("e", CraftValue.FromNumber(args[4].ToNumber()));
                m.SetVar("f", CraftValue.FromNumber(args[5].ToNumber()));
            } else if (args.Count >= 1) {
                // matrix(scale) - uniform scale
                double s = args[0].ToNumber();
                m.SetVar("a", CraftValue.FromNumber(s));
                m.SetVar("e", CraftValue.FromNumber(s));
            }

            return m;
        }

        /// <summary>
        /// Only the six fields a to f are set, and g, h and i are left untouched.
        /// </summary>
        private static void SetMatrixIdentity(CraftValue m)
        {
            m.SetVar("a", CraftValue.FromNumber(1));
            m.SetVar("b", CraftValue.FromNumber(0));
            m.SetVar("c", CraftValue.FromNumber(0));
            m.SetVar("d", CraftValue.FromNumber(0));
            m.SetVar("e", CraftValue.FromNumber(1));
            m.SetVar("f", CraftValue.FromNumber(0));
        }

        private static void CopyMatrix(CraftValue dst, CraftValue src)
        {
            foreach (var key in new[] { "a", "b", "c", "d", "e", "f" }) {
                // A field missing in the source becomes 0 in the copy.
                dst.SetVar(key, src.GetVar(key) ?? CraftValue.FromNumber(0));
            }
        }

        // ── Savefile methods ─────────────────────────────────────────────────

        /// <summary>
        /// Handles /savefile methods.  Returns true and sets *result* if the method was handled,
        /// false if *method* is not recognised (the caller should return null in that case).
        /// </summary>
        public static bool TrySavefileMethod(CraftValue sf, string method,
                                             List<CraftValue> args, out CraftValue result)
        {
            result = CraftValue.Null();

            // Returns false for anything that is not a /savefile, so the caller can try other
            // handlers.
            if (!IsInstanceOfType(sf, "/savefile")) {
                return false;
            }

            if (method == "New" && args.Count > 0) {
                // The path is set before LoadFromDisk so that the new path's stored data is loaded
                // on construction.
                sf.SetVar("path", CraftValue.FromString(args[0].ToString())); // new /savefile(filename) opens that file, as savefile(filename) does
            }
            // Runs for every call that passes the type check, including unknown methods, before
            // the switch.
            LoadFromDisk();
            switch (method) {
                case "New":
                    result = sf;
                    return true;
                case "ExportText": {
                        var sb = new System.Text.StringBuilder();
                        foreach (var kv in sf.ListAssociative) {
                            // Each entry becomes one "key = value" line using the value's
                            // ToString, with no quoting, so text values do not come back as quoted
                            // strings on import.
                            sb.AppendLine($"{kv.Key} = {kv.Value}");
                        }

                        result = CraftValue.FromString(sb.ToString());
                        if (args.Count >= 2 && args[1].Type == "/file") { // ExportText(path, file) writes the text to the file
                            // When the second argument is a /file, the text is appended to it
                            // through text2file.
                            Execute("text2file", new List<CraftValue> { result, args[1] });
                        }
                        return true;
                    }
                case "ImportText": {
                        if (args.Count < 1) {
                            result = sf;
                            return true;
                        }

                        // The last argument is the source, so both ImportText(source) and
                        // ImportText(path, source) work, and a /file source is read with
                        // file2text.
                        var source = args[^1].Type == "/file" ? Execute("file2text", new List<CraftValue> { args[^1] }) : args[^1]; // the source is text or a file
                        // Lines are split on '\n' and trimmed, so a trailing '\r' from CRLF text
                        // is removed.
                        foreach (var line in source.ToString().Split('\n')) { // ImportText(path, source) or ImportText(source)
                            var t = line.Trim();
                            if (t.Length == 0) {
                                continue;
                            }
                            int eq = t.IndexOf('=');
                            // Blank lines, lines with no '=' and lines that start with '=' are
                            // skipped.
                            if (eq <= 0) {
                                continue;
                            }

                            string key = t[..eq].Trim();
                            string val = t[(eq + 1)..].Trim();
                            // A quoted value becomes its inner text, an invariant-culture number
                            // becomes a number, and anything else stays text. So `hp = 42` gives
                            // 42, `tag = "x y"` gives x y, and `tag = abc` gives abc. Imported
                            // entries stay in memory until Flush, Lock or Unlock.
                            sf.ListAssociative[key] = val.Length >= 2 && val[0] == '"' && val[^1] == '"' ? CraftValue.FromString(val[1..^1])
                                : double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) ? CraftValue.FromNumber(number) : CraftValue.FromString(val);
                        }

                        result = sf;
                        return true;
                    }
                case "Lock":
                case "Unlock":
                // All three push every in-memory entry into the stored data and save it. Only the
                // path's file name without directory or extension names the stored data, so
                // "saves/slot.sav" saves as "slot".
                case "Flush": {
                        string? path = sf.GetVar("path")?.ToString();
                        if (!string.IsNullOrEmpty(path)) {
                            var service = SavefileService.Current;
                            var data = service.Open(Path.GetFileNameWithoutExtension(path) ?? path);
                            foreach (var kv in sf.ListAssociative) {
                                data.Set(kv.Key, SavefileSync.ToSavefileObject(kv.Value));
                            }
                            service.Save(Path.GetFileNameWithoutExtension(path) ?? path);
                        }

                        result = sf;
                        return true;
                    }
                case "Read": {
                        if (args.Count >= 1) {
                            string key = args[0].ToString();
                            // The in-memory list is checked first. Only keys not found there go to
                            // the stored data.
                            if (sf.ListAssociative.TryGetValue(key, out var item)) {
                                result = item;
                            }
                            else {
                                string? path = sf.GetVar("path")?.ToString();
                                string directory = string.IsNullOrWhiteSpace(path) ? "" : Path.GetFileNameWithoutExtension(path) ?? "";
                                var data = string.IsNullOrWhiteSpace(directory) ? null : SavefileService.Current.Open(directory);
                                // A key such as "stats/hp" is resolved to its parent node through
                                // ResolveSavefileParent without creating it, and the last segment
                                // "hp" is read from that node. A missing node or value gives null.
                                var node = data == null ? null : ResolveSavefileParent(data, key, false);
                                result = node != null && node.Values.TryGetValue(Path.GetFileName(key), out var value)
                                    ? SavefileObjectToCraftValue(value) : CraftValue.Null();
                            }
                        }

                        // Read always reports the method as handled, and it returns null when no
                        // key argument is given.
                        return true;
                    }
                case "Write": {
                        if (args.Count >= 2) {
                            string key = args[0].ToString();
                            // The value is stored in memory even when the savefile has no path, so
                            // Read can still find it.
                            sf.ListAssociative[key] = args[1];
                            string? path = sf.GetVar("path")?.ToString();
                            string directory = string.IsNullOrWhiteSpace(path) ? "" : Path.GetFileNameWithoutExtension(path) ?? "";
                            if (!string.IsNullOrWhiteSpace(directory)) {
                                var data = SavefileService.Current.Open(directory);
                                (ResolveSavefileParent(data, key, true) ?? data).Set(Path.GetFileName(key), SavefileSync.ToSavefileObject(args[1]));
                                // Every Write is saved right away, unlike ImportText, which waits
                                // for Flush.
                                SavefileService.Current.Save(directory);
                            }
                        }

                        // Write with fewer than two arguments changes nothing but still counts as
                        // handled.
                        return true;
                    }
                default:
                    return false;
            }

            void LoadFromDisk()
            {
                // A savefile with no path, or a path with no file name, loads nothing.
                string? path = sf.GetVar("path")?.ToString();
                if (string.IsNullOrWhiteSpace(path)) {
                    return;
                }

                string? name = Path.GetFileNameWithoutExtension(path);
                if (string.IsNullOrWhiteSpace(name)) {
                    return;
                }

                var data = SavefileService.Current.Open(name);
                foreach (var entry in data.Values) {
                    // Only keys missing from memory are filled in, so values set or imported in
                    // memory win over stored ones on every later call.
                    if (!sf.ListAssociative.ContainsKey(entry.Key)) {
                        sf.ListAssociative[entry.Key] = SavefileObjectToCraftValue(entry.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Stored values are turned back into CraftValues only through SavefileSync.ToCraftValue,
        /// the reverse of the ToSavefileObject calls used when saving.
        /// </summary>
        private static CraftValue SavefileObjectToCraftValue(object? value) => SavefileSync.ToCraftValue(value);
    }
}
