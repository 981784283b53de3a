/*
 * Runs the current project from the IDE and handles the file-tree toolbar. Run_Click saves the
 * open buffers and asks BuildCompilationSource for one compilation input: either a generated root
 * of #include lines or the raw editor buffer. It compiles that on a background thread with a
 * 30-second limit, optionally generates and loads artifacts, loads the interface skin, runs world
 * initialization, starts or reuses a network server, and opens a Seeker in a preview window. The
 * run path shares _isRunning, _pendingCompilation, _interpreter, _runNetworkServer and
 * _lastBuiltDmbPath. The toolbar handlers create folders and rename items, and RenameProjectFile
 * keeps the project listing and open tabs pointing at the new paths.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StbImageSharp;
using System.Windows.Input;
using Microsoft.Data.Sqlite;

namespace codelanguage
{
    public partial class MainWindow : Window
    {
        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            // Guard against double-click / re-entrant invocations. Run_Click
            // is async, so the outer method returns at the first await and a
            // second click can arrive before the first finishes — which would
            // start a second interpreter and leave the UI in a confused state.
            if (_isRunning || _isCompiling || _pendingCompilation?.IsCompleted == false)
                return;
            // Set before the first await so the guard above rejects further clicks; the finally
            // block clears it on every exit, including the early returns below.
            _isRunning = true;
            UpdateActionAvailability();
            // Used only for the elapsed seconds in the closing "World ready" line.
            var startTime = DateTime.Now;
            // -1 in both fields clears the previous run's error highlight; the Redraw below makes
            // that visible at once.
            _errorColorizer.ErrorLine = -1;
            _errorColorizer.ErrorColumn = -1;
            BuildDiagnosticsPanel.Items.Clear();
            CodeEditor.TextArea.TextView.Redraw();

            // Path.GetFileNameWithoutExtension returns null for a null path, so the chain falls
            // through to "Untitled" when there is neither an environment nor a .dme.
            var projectName = _loadedEnvironment?.Name ?? Path.GetFileNameWithoutExtension(_currentDmePath) ?? "Untitled";
            // Null when there is no existing .dme and the current file is not .dm/.cc, which skips
            // artifact generation further down.
            string? artifactInput = GetArtifactInput();
            // Provisional artifact paths derived from the input, e.g. "C:\p\game.dme" gives
            // "C:\p\game.cpp"; a successful build replaces them with the paths it reports.
            string? dmbPath = !string.IsNullOrEmpty(artifactInput)
                ? Path.ChangeExtension(artifactInput, ".cpp")
                : null;
            string? rscPath = !string.IsNullOrEmpty(artifactInput)
                ? Path.ChangeExtension(artifactInput, ".rsc")
                : null;

            AppendOutput("═════════════════════════════════════════════════════");
            AppendOutput($"[{DateTime.Now:HH:mm:ss}] Running {projectName}...");
            SetStatus("Running " + projectName + "...");

            try
            {
                // The editor holds the live buffer, so its text is copied into the active tab
                // before saving; the tab dictionary is a snapshot of strings taken at this moment.
                var capturedText = CodeEditor.Text;
                var tabTexts = _openTabs.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Text);
                if (_activeTab != null)
                    _activeTab.Text = capturedText;
                await SaveProjectBuffersAsync(capturedText, tabTexts);

                SetStatus("Compiling " + projectName + "...");
                // Read again after the first save has been awaited, because the UI thread was free
                // during that await and the editor could have changed; the compile source comes
                // from this second snapshot.
                var editorText = CodeEditor.Text;
                var compileTabTexts = _openTabs.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Text);
                if (_activeTab != null)
                    _activeTab.Text = editorText;
                await SaveProjectBuffersAsync(editorText, compileTabTexts);
                var compileInput = BuildCompilationSource(editorText, compileTabTexts);
                var src = compileInput.Source;
                var baseDir = compileInput.BaseDir;

                // Compile on a background thread — the lexer/parser/interpreter
                // pipeline can take seconds or minutes on large source trees,
                // and running it on the UI thread freezes the GUI. We queue a
                // timeout so the UI can never get stuck waiting forever.
                TypeRegistry.Reset(); // each Run starts from the standard types, as in a new process
                // The lambda reads compileInput's fields directly. Storing the task in
                // _pendingCompilation lets the guard at the top refuse another Run while it is
                // unfinished, even after this method has returned on a timeout.
                var compileTask = Task.Run(() => _interpreter!.Compile(compileInput.Source, compileInput.BaseDir, compileInput.VirtualFiles, compileInput.RootFileName));
                _pendingCompilation = compileTask;
                // The delay does not cancel the compile; on timeout the task keeps running in the
                // background and Run stays blocked until it completes.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
                var winner = await Task.WhenAny(compileTask, timeoutTask);
                if (winner != compileTask)
                {
                    AppendOutput($"[{DateTime.Now:HH:mm:ss}] ✘ Compilation timed out after 30 seconds.");
                    AppendOutput($"[{DateTime.Now:HH:mm:ss}]   The preprocessor or parser may be stuck in an infinite loop.");
                    AppendOutput("═════════════════════════════════════════════════════");
                    SetStatus("Compilation timed out.");
                    return;
                }

                // The task has already finished here, so awaiting it just yields the result or
                // rethrows its exception into the outer catch.
                var result = await compileTask;
                if (!result.Success)
                {
                    // errCount is the full total, but only the first 100 are printed; with 130
                    // errors, 100 lines are printed followed by "... and 30 more error(s)". The
                    // diagnostics panel receives the whole list.
                    var errCount = result.ParseErrors.Count;
                    AppendOutput($"[{DateTime.Now:HH:mm:ss}] ✘ Compilation failed with {errCount} error(s):");
                    AppendOutput("");
                    foreach (var pe in result.ParseErrors.Take(100))
                    {
                        AppendOutput($"  {DiagnosticLocation(pe)}: error: {pe.ErrorMessage}");
                    }
                    ShowBuildDiagnostics(result.ParseErrors, result.Warnings);
                    if (result.ParseErrors.Count > 100)
                        AppendOutput($"  ... and {result.ParseErrors.Count - 100} more error(s)");
                    AppendOutput("═════════════════════════════════════════════════════");
                    SetStatus($"Build failed — {errCount} error(s)");
                    return;
                }
                AppendOutput($"[{DateTime.Now:HH:mm:ss}] ✓ Compiled {_interpreter!.Statements.Count} statements");

                foreach (var warning in result.Warnings)
                {
                    AppendOutput($"[{DateTime.Now:HH:mm:ss}]   warning: {warning}");
                }

                if (!string.IsNullOrEmpty(artifactInput))
                {
                    // Runs off the UI thread and reuses the statements the interpreter just
                    // parsed, not a fresh parse.
                    var buildResult = await Task.Run(() =>
                        CraftBuild.Build(artifactInput, src, baseDir, _interpreter.Statements, compileInput.VirtualFiles));
                    if (!buildResult.Success)
                    {
                        AppendOutput($"[{DateTime.Now:HH:mm:ss}] ✘ Artifact generation failed:");
                        AppendOutput($"[{DateTime.Now:HH:mm:ss}]   {buildResult.Output}");
                        AppendOutput("═════════════════════════════════════════════════════");
                        SetStatus("Build failed.");
                        return;
                    }

                    dmbPath = buildResult.DmbPath;
                    rscPath = buildResult.RscPath;
                    _lastBuiltDmbPath = buildResult.DmbPath;
                    // The .rsc size is 0 when it is absent, so its line is printed only for an
                    // existing non-empty file; FileInfo.Length throws if the reported .dmb is
                    // missing, which lands in the outer catch.
                    var dmbSize = !string.IsNullOrEmpty(dmbPath) ? new FileInfo(dmbPath).Length : 0;
                    var rscSize = !string.IsNullOrEmpty(rscPath) && File.Exists(rscPath) ? new FileInfo(rscPath).Length : 0;
                    AppendOutput($"[{DateTime.Now:HH:mm:ss}] saving {Path.GetFileName(dmbPath)} ({FormatFileSize(dmbSize)})");
                    if (rscSize > 0) AppendOutput($"[{DateTime.Now:HH:mm:ss}] saving {Path.GetFileName(rscPath)} ({FormatFileSize(rscSize)})");
                }
                // When no artifact was built, dmbPath is still the derived ".cpp" path, so an
                // existing file at that path is loaded here.
                if (!string.IsNullOrEmpty(dmbPath) && File.Exists(dmbPath!))
                {
                    var loadResult = _interpreter.LoadFromDmb(dmbPath);
                    if (!loadResult.Success)
                    {
                        AppendOutput($"[{DateTime.Now:HH:mm:ss}] ✘ Could not load compiled world:");
                        AppendOutput($"[{DateTime.Now:HH:mm:ss}]   {loadResult.Output}");
                        AppendOutput("═════════════════════════════════════════════════════");
                        SetStatus("Compiled world could not be loaded.");
                        return;
                    }
                }

                // The world's skin is registered before world/New() and Login() run, so what they winset/winclone reaches the Seeker;
                // a lone file's is the one beside it, which its .rsc holds.
                DmSkinSystem.Current.Reset();
                // With an existing .dme, the project folder (or the .dme itself) is used;
                // otherwise the project folder or the current file's directory. If the chosen path
                // is a file, FindSkinFile is given its directory.
                var skinProjectPath = !string.IsNullOrEmpty(_currentDmePath) && File.Exists(_currentDmePath) ? _currentProjectPath ?? _currentDmePath : _currentProjectPath ?? GetCurrentFileDirectory();
                var skinPath = DmSkinSystem.FindSkinFile(null, File.Exists(skinProjectPath) ? Path.GetDirectoryName(skinProjectPath) : skinProjectPath);
                if (skinPath != null)
                {
                    // A skin that fails to load is only reported as a warning, and the run
                    // continues without it.
                    try { DmSkinSystem.Current.LoadSkin(skinPath); }
                    catch (Exception ex) { AppendOutput($"[{DateTime.Now:HH:mm:ss}] [WARN] Could not load interface skin '{Path.GetFileName(skinPath)}': {ex.Message}"); }
                }

                // Execute is awaited synchronously inside Task.Run so world initialization stays
                // off the UI thread; Dispatcher.Invoke brings output back to it, and the rethrow
                // makes the outer catch report "Run failed" as well.
                await Task.Run(() =>
                {
                    try
                    {
                        _interpreter.Execute().GetAwaiter().GetResult();
                        Dispatcher.Invoke(() => AppendOutput($"[{DateTime.Now:HH:mm:ss}] ✓ World initialized"));
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            AppendOutput($"[{DateTime.Now:HH:mm:ss}] ✘ Runtime initialization error:");
                            AppendOutput($"[{DateTime.Now:HH:mm:ss}]   {ex.Message}");
                        });
                        throw;
                    }
                });

                // Start the network server
                var world = _interpreter.GetWorld();
                // Set on every run. With no server yet, the null-conditional call drops the output
                // instead of failing.
                _interpreter.TargetOutputCallback = (target, text) => _runNetworkServer?.SendOutput(target, text); // the world's output also goes to the players it reaches
                // A server that is already running is reused with its original port and handlers;
                // those handlers read the _interpreter field on each call, so they reach the
                // interpreter of the latest run.
                if (_runNetworkServer == null || !_runNetworkServer.IsRunning)
                {
                    _runNetworkServer = new NetworkServer(null, CraftPlusPlusPaths.CreateHubAuthenticationManager(null), null, null)
                    {
                        WorldObjectsProvider = WorldRegistry.GetAll,
                        WorldAccessor = () => _interpreter?.GetWorld(), // the world the current run executed (the registry's accessor is per flow)
                        PlayerLoginHandler = atom => _interpreter!.InvokeProcOnObject(atom, "Login", new List<CraftValue>(), atom),
                        PlayerProcedureHandler = (src, usr, procName, args) => _interpreter!.InvokeProcOnObject(src, procName, args, usr),
                    };
                    // A missing or non-numeric "port" gives null, so GetValueOrDefault gives 0 and
                    // the fallback 6112 applies; the cast truncates, so 2506.7 becomes 2506, and
                    // zero or negative values also fall back.
                    var configuredPort = world?.GetVar("port")?.ToNumber();
                    var port = (int)configuredPort.GetValueOrDefault();
                    if (port <= 0)
                        port = 6112;
                    try
                    {
                        try
                        {
                            // A CryptographicException is tolerated only while the certificate
                            // environment variable is blank; if the variable is set, the exception
                            // reaches the catch below, which disposes the server.
                            _runNetworkServer.ConfigureRemoteHostingFromEnvironment();
                        }
                        catch (CryptographicException ex) when (string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("CRAFTPLUSPLUS_GAME_CERTIFICATE")))
                        {
                            AppendOutput("[WARN] TLS certificate unavailable; using local loopback preview: " + ex.Message);
                        }
                        await _runNetworkServer.StartAsync(port);
                        // Writes back the port the server reports after starting, so world code
                        // reads the port actually in use.
                        world?.SetVar("port", CraftValue.FromNumber(_runNetworkServer.Port));
                        AppendOutput($"[{DateTime.Now:HH:mm:ss}] ✓ World server listening on {_runNetworkServer.BindAddress}:{_runNetworkServer.Port} (TLS: {_runNetworkServer.ServerCertificate != null})");
                        if (_runNetworkServer.ServerCertificate != null)
                        {
                            // SHA-256 over the certificate's SubjectPublicKeyInfo, printed as
                            // uppercase hex by Convert.ToHexString.
                            var publicKeyFingerprint = Convert.ToHexString(
                                SHA256.HashData(_runNetworkServer.ServerCertificate.PublicKey.ExportSubjectPublicKeyInfo()));
                            AppendOutput($"[{DateTime.Now:HH:mm:ss}]   Certificate fingerprint (share with players): {publicKeyFingerprint}");
                        }
                    }
                    catch
                    {
                        // A server that failed to start is disposed and cleared so the next Run
                        // builds a new one; the rethrow reaches the outer catch.
                        _runNetworkServer.Dispose();
                        _runNetworkServer = null;
                        throw;
                    }
                }

                // Must happen before LaunchCraftSeekerWithProject, which reads _lastBuiltDmbPath
                // to hand the world file to the Seeker.
                if (!string.IsNullOrEmpty(dmbPath) && File.Exists(dmbPath!))
                    _lastBuiltDmbPath = dmbPath;

                // The resource bundle is attached only when the .rsc file exists on disk.
                if (_runNetworkServer != null && !string.IsNullOrEmpty(rscPath) && File.Exists(rscPath!))
                    _runNetworkServer.ResourceBundlePath = rscPath;

                // Launch Craft++ Seeker with this project
                AppendOutput($"[{DateTime.Now:HH:mm:ss}] Launching Craft++ Seeker...");
                SetStatus("Launching Craft++ Seeker...");
                LaunchCraftSeekerWithProject(rscPath);

                var elapsed = DateTime.Now - startTime;
                AppendOutput("");
                // Shows the artifact's file name, or the project name when there is no artifact
                // path.
                AppendOutput(Path.GetFileName(dmbPath ?? projectName) + " - 0 errors, 0 warnings");
                AppendOutput($"World ready ({elapsed.TotalSeconds:F1}s)");
                AppendOutput("═════════════════════════════════════════════════════");
                SetStatus("Running — " + projectName);
            }
            catch (Exception ex)
            {
                // Catches failures from saving, compiling, building, initialization and server
                // start; the early returns above bypass it but still pass through finally.
                AppendOutput($"[{DateTime.Now:HH:mm:ss}] ✘ Run failed:");
                AppendOutput($"[{DateTime.Now:HH:mm:ss}]   {ex.GetType().Name}: {ex.Message}");
                AppendOutput("═════════════════════════════════════════════════════");
                SetStatus("Run failed.");
            }
            finally
            {
                _isRunning = false;
                UpdateActionAvailability();
            }
        }

        private void LaunchCraftSeekerWithProject(string? rscPath = null)
        {
            // The Seeker is attached to the live interpreter, not to a copy of the world.
            var seekerWindow = new CraftSeekerWindow();

            // Pass the current project/world to the preview
            if (!string.IsNullOrEmpty(_currentDmePath) && File.Exists(_currentDmePath))
            {
                // Case 1, an existing .dme: attach with the project folder (or the .dme path) and
                // also pass the last built world file when it still exists.
                var projectPath = _currentProjectPath ?? _currentDmePath;
                seekerWindow.AttachToWorld(_interpreter, projectPath, rscPath);
                if (!string.IsNullOrEmpty(_lastBuiltDmbPath) && File.Exists(_lastBuiltDmbPath))
                    seekerWindow.SetWorldPath(_lastBuiltDmbPath);
            }
            else if (!string.IsNullOrEmpty(_currentProjectPath))
            {
                // Case 2, a project folder without a .dme: attach with that folder only.
                seekerWindow.AttachToWorld(_interpreter, _currentProjectPath, rscPath);
            }
            else
            {
                // Case 3, no project: attach without a path and label the preview "Craft++ World".
                seekerWindow.AttachToWorld(_interpreter, null, rscPath);
                seekerWindow.SetProjectPath("Craft++ World", null);
            }

            // Launch preview window with the seeker
            PreviewWindow? preview = new PreviewWindow();
            preview.HostGameClient(seekerWindow);
            preview.Show();
        }

        private void ClearOutput_Click(object sender, RoutedEventArgs e)
        {
            OutputBox.Clear();
        }

        /// <summary>
        /// Determines what the artifact generator should consume. Project files
        /// always run from the generated root so every included file is compiled
        /// once. Directly opened .dm/.cc files retain legacy self-contained behavior.
        /// </summary>
        private string? GetArtifactInput()
        {
            // An existing .dme always wins, even when a different file is open in the editor.
            if (!string.IsNullOrEmpty(_currentDmePath) && File.Exists(_currentDmePath))
                return _currentDmePath;

            if (!string.IsNullOrEmpty(_currentFilePath))
            {
                // The extension test is case-insensitive, so "Game.DM" qualifies; any other
                // extension returns null and Run skips artifact generation.
                if (string.Equals(Path.GetExtension(_currentFilePath), ".dm", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetExtension(_currentFilePath), ".cc", StringComparison.OrdinalIgnoreCase))
                    return _currentFilePath;
            }

            return null;
        }

        private ProjectCompileInput BuildCompilationSource(string editorText, Dictionary<string, string>? tabTexts = null)
        {
            var input = new ProjectCompileInput();
            // Falls back from the project folder to the current file's directory and then to the
            // process working directory; if GetFullPath throws, the unnormalized value is kept.
            var baseDir = _currentProjectPath ?? GetCurrentFileDirectory();
            if (string.IsNullOrWhiteSpace(baseDir))
                baseDir = Directory.GetCurrentDirectory();
            try { baseDir = Path.GetFullPath(baseDir); } catch { }

            input.BaseDir = baseDir;
            // The root is either the real .dme or a synthetic name under baseDir, so relative
            // #include paths resolve against baseDir.
            input.RootFileName = !string.IsNullOrEmpty(_currentDmePath) && File.Exists(_currentDmePath)
                ? Path.GetFullPath(_currentDmePath)
                : Path.Combine(baseDir, "__craft_project_root__.cc");

            var codeFiles = new List<(string FullPath, string IncludePath)>();
            var mapFiles = new List<(string FullPath, string IncludePath)>();
            // Case-insensitive sets so the same file reached twice with different casing is
            // included only once.
            var seenCode = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenMaps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Code files compile from the editor and the open tabs (unsaved buffers) before the disk.
            var context = new ProjectLoadContext { input = input, baseDir = baseDir, editorText = editorText, tabTexts = tabTexts, seenCode = seenCode, codeFiles = codeFiles };
            // Hands the shared context by ref to AddProjectCodeFile, which works with the same
            // input, buffers, seen set and code list as this method.
            void AddCode(string? fullPath, string? virtualText = null) => AddProjectCodeFile(fullPath, virtualText, ref context);

            // Normalizes, de-duplicates and records each map with a path relative to baseDir; e.g.
            // baseDir "C:\p" and "C:\p\maps\a.dmm" give "maps\a.dmm". A path that cannot be
            // normalized is skipped.
            void AddMap(string? fullPath)
            {
                if (string.IsNullOrWhiteSpace(fullPath)) return;
                try { fullPath = Path.GetFullPath(fullPath); } catch { return; }
                if (seenMaps.Add(fullPath) && Path.IsPathRooted(fullPath))
                    mapFiles.Add((fullPath, Path.GetRelativePath(baseDir, fullPath)));
            }

            // Sources are tried in order: the loaded environment's listed files, else a walk of
            // the project folder by extension, else just the current file with the editor text.
            if (_loadedEnvironment != null)
            {
                foreach (var codeFile in _loadedEnvironment.Files.OfType<CraftCodeFile>())
                    AddCode(codeFile.Path);

                foreach (var mapFile in _loadedEnvironment.Files.OfType<CraftMapFile>())
                    AddMap(mapFile.Path);
            }
            else if (!string.IsNullOrEmpty(_currentProjectPath) && Directory.Exists(_currentProjectPath))
            {
                foreach (var file in EnumerateProjectFiles(_currentProjectPath))
                {
                    var extension = Path.GetExtension(file);
                    if (ProjectCodeExtensions.Contains(extension))
                    {
                        AddCode(file);
                    }
                    else if (ProjectMapExtensions.Contains(extension))
                    {
                        AddMap(file);
                    }
                }
            }
            else if (!string.IsNullOrEmpty(_currentFilePath))
            {
                AddCode(_currentFilePath, editorText);
            }

            // With a project open but no file, the editor buffer is compiled as a synthetic
            // "__untitled__.cp" under baseDir.
            if (!string.IsNullOrEmpty(_currentProjectPath) && string.IsNullOrEmpty(_currentFilePath))
                AddCode(Path.Combine(baseDir, "__untitled__.cp"), editorText);

            if (_loadedEnvironment == null && !string.IsNullOrEmpty(_currentDmm?.Path)) // a loaded project lists its own maps
                AddMap(_currentDmm.Path);

            // Nothing was collected, so the raw editor text becomes the source and the generated
            // root is not used; the buffer is also registered under its full path in VirtualFiles.
            if (codeFiles.Count == 0 && mapFiles.Count == 0)
            {
                // No project intelligence was found from the root file. Preserve the legacy behavior
                // of compiling just the current editor buffer.
                input.Source = editorText;
                input.RootFileName = _currentFilePath ?? "main.dm";
                if (!string.IsNullOrEmpty(_currentFilePath))
                {
                    var fullPath = Path.GetFullPath(_currentFilePath);
                    input.VirtualFiles[fullPath] = editorText;
                }
                return input;
            }

            // Reorders code files to follow the .dme's declared compile order; files it does not
            // declare get int.MaxValue and keep their relative order because OrderBy is stable.
            // E.g. declared [b, a] and collected [a, c, b] give [b, a, c].
            if (!string.IsNullOrEmpty(_currentDmePath) && File.Exists(_currentDmePath))
            {
                var declared = DmeProject.Load(_currentDmePath);
                if (declared.HasIncludes)
                {
                    var declaredOrder = declared.GetCompileOrder()
                        .Select(Path.GetFullPath)
                        .ToList();
                    codeFiles = codeFiles.OrderBy(file => {
                        var declaredIndex = declaredOrder.FindIndex(path => PathsEqual(path, file.FullPath));
                        return declaredIndex >= 0 ? declaredIndex : int.MaxValue;
                    }).ToList();
                }
            }

            var root = new System.Text.StringBuilder();
            root.AppendLine("// Craft++ generated project root: every project code file is included once.");
            if (_loadedEnvironment != null)
            {
                // Raw directives, when the environment has any, replace the generated
                // #define/#undef lines entirely.
                if (_loadedEnvironment.PreprocessorDirectives.Count > 0)
                {
                    foreach (var directive in _loadedEnvironment.PreprocessorDirectives)
                        root.AppendLine(directive);
                }
                else
                {
                    foreach (var define in _loadedEnvironment.Defines)
                        root.AppendLine($"#define {define}");
                    foreach (var undef in _loadedEnvironment.Undefs)
                        root.AppendLine($"#undef {undef}");
                }
            }

            // Embedded quotes are escaped, so my"x.dm becomes #include "my\"x.dm"; code files are
            // emitted before maps.
            foreach (var (_, includePath) in codeFiles)
                root.AppendLine($"#include \"{includePath.Replace("\"", "\\\"")}\"");

            foreach (var (_, includePath) in mapFiles)
                root.AppendLine($"#include \"{includePath.Replace("\"", "\\\"")}\"");

            input.Source = root.ToString();
            return input;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack. Each directory's files are yielded in
        /// case-insensitive order before its subdirectories, which are pushed in descending order
        /// so they pop in ascending order. Ignored names are matched by folder name at any depth,
        /// and because enumeration is lazy, I/O exceptions surface while the caller iterates.
        /// </summary>
        private static IEnumerable<string> EnumerateProjectFiles(string root)
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                foreach (var file in Directory.GetFiles(current).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                    yield return file;
                foreach (var directory in Directory.GetDirectories(current).OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    if (!IgnoredProjectDirectories.Contains(Path.GetFileName(directory)))
                        pending.Push(directory);
                }
            }
        }

        /// <summary>
        /// Yields one last-write time per distinct full path: listed environment files that exist,
        /// then code, map and .cpe files found under the project folder. A file in both sources
        /// counts once.
        /// </summary>
        private IEnumerable<DateTime> GetProjectSourceWriteTimes()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_loadedEnvironment != null)
            {
                foreach (var file in _loadedEnvironment.Files)
                {
                    if (string.IsNullOrWhiteSpace(file.Path) || !File.Exists(file.Path))
                        continue;
                    var full = Path.GetFullPath(file.Path);
                    if (seen.Add(full))
                        yield return File.GetLastWriteTime(file.Path);
                }
            }
            if (!string.IsNullOrEmpty(_currentProjectPath) && Directory.Exists(_currentProjectPath))
            {
                foreach (var file in EnumerateProjectFiles(_currentProjectPath))
                {
                    var extension = Path.GetExtension(file);
                    if (ProjectCodeExtensions.Contains(extension) || ProjectMapExtensions.Contains(extension) || extension.Equals(".cpe", StringComparison.OrdinalIgnoreCase))
                    {
                        var full = Path.GetFullPath(file);
                        if (seen.Add(full))
                            yield return File.GetLastWriteTime(file);
                    }
                }
            }
        }

        /// <summary>
        /// False if either side is null or blank, even when both are. If GetFullPath throws on an
        /// invalid path, the raw strings are compared case-insensitively; e.g. "C:\p\.\a.dm" and
        /// "c:\P\a.dm" are equal.
        /// </summary>
        private static bool PathsEqual(string? a, string? b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Returns "" with no file, or for a root path where GetDirectoryName yields null;
        /// BuildCompilationSource then falls back to the working directory.
        /// </summary>
        private string GetCurrentFileDirectory()
        {
            if (string.IsNullOrEmpty(_currentFilePath))
                return "";
            return Path.GetDirectoryName(_currentFilePath) ?? "";
        }

        #region File Tree Toolbar

        private void FileTree_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedFileTreeItem();
        }

        private void FileTreeReload_Click(object sender, RoutedEventArgs e)
        {
            // The .dme, when present, is preferred over the folder as the refresh root; only this
            // branch expands the project node.
            if (!string.IsNullOrEmpty(_currentProjectPath))
            {
                RefreshFileTree(_currentDmePath ?? _currentProjectPath);
                ProjectRoot.IsExpanded = true;
                SetStatus("File tree reloaded.");
            }
            else if (!string.IsNullOrEmpty(_currentDmePath))
            {
                RefreshFileTree(_currentDmePath);
                SetStatus("File tree reloaded.");
            }
        }

        private void FileTreeNewFolder_Click(object sender, RoutedEventArgs e)
        {
            // A selected directory receives the new folder; otherwise the project root does, and
            // with neither the click does nothing. Names run NewFolder, NewFolder1, NewFolder2, so
            // if the first two exist the result is NewFolder2. CreateDirectory errors are not
            // caught here.
            if (FileTree.SelectedItem is TreeViewItem selected && selected.Tag is string targetPath && Directory.Exists(targetPath))
            {
                var newFolder = Path.Combine(targetPath, "NewFolder");
                var counter = 1;
                while (Directory.Exists(newFolder))
                    newFolder = Path.Combine(targetPath, $"NewFolder{counter++}");
                Directory.CreateDirectory(newFolder);
                RefreshFileTreeFromDirectory(targetPath, selected);
                selected.IsExpanded = true;
                SetStatus("New folder created.");
            }
            else if (!string.IsNullOrEmpty(_currentProjectPath))
            {
                var newFolder = Path.Combine(_currentProjectPath, "NewFolder");
                var counter = 1;
                while (Directory.Exists(newFolder))
                    newFolder = Path.Combine(_currentProjectPath, $"NewFolder{counter++}");
                Directory.CreateDirectory(newFolder);
                RefreshFileTreeFromDirectory(_currentProjectPath, ProjectRoot);
                ProjectRoot.IsExpanded = true;
                SetStatus("New folder created.");
            }
        }

        private void FileTreeNewFile_Click(object sender, RoutedEventArgs e)
        {
            var projectFolder = _currentProjectPath;

            // A selected file resolves to its parent folder; the folder only gates the call, since
            // NewTypedFile_Click receives the original event arguments.
            if (FileTree.SelectedItem is TreeViewItem selected && selected.Tag is string selectedPath)
            {
                if (Directory.Exists(selectedPath))
                    projectFolder = selectedPath;
                else
                    projectFolder = Path.GetDirectoryName(selectedPath) ?? projectFolder;
            }

            if (string.IsNullOrEmpty(projectFolder) || !Directory.Exists(projectFolder))
            {
                AppendOutput("[ERROR] No valid project folder selected.");
                return;
            }

            NewTypedFile_Click(sender, e);
        }

        private void FileTreeRename_Click(object sender, RoutedEventArgs e)
        {
            if (FileTree.SelectedItem is TreeViewItem selected && selected.Tag is string oldPath)
            {
                // The dialog is built in code. newPath is set only by the Rename button, so
                // closing the window leaves ShowDialog false and nothing changes.
                var dlg = new Window
                {
                    Title = "Rename",
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                    Foreground = Brushes.White,
                };
                var panel = new StackPanel { Margin = new Thickness(16) };
                panel.Children.Add(new TextBlock { Text = "New name:", Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 4) });
                var tb = new TextBox { Text = Path.GetFileName(oldPath), Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)), Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 12) };
                panel.Children.Add(tb);
                var okBtn = new Button { Content = "Rename", Width = 80, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                panel.Children.Add(okBtn);
                dlg.Content = panel;
                string? newPath = null;
                okBtn.Click += (_, _) => { newPath = tb.Text; dlg.DialogResult = true; };
                if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(newPath))
                {
                    var directory = Path.GetDirectoryName(oldPath) ?? "";
                    // The new name is combined with the old parent directory, so the item stays in
                    // the same folder.
                    var fullNewPath = Path.Combine(directory, newPath);
                    try
                    {
                        if (Directory.Exists(oldPath))
                        {
                            // After a directory move, each file under the new location is mapped
                            // back to its old path by relative path, e.g. new "C:\p\lib\x\a.dm"
                            // gives old "C:\p\src\x\a.dm" when src was renamed to lib, so includes
                            // and tabs follow.
                            Directory.Move(oldPath, fullNewPath);
                            foreach (var file in Directory.GetFiles(fullNewPath, "*", SearchOption.AllDirectories))
                                RenameProjectFile(Path.Combine(oldPath, Path.GetRelativePath(fullNewPath, file)), file);
                        }
                        else if (File.Exists(oldPath))
                        {
                            File.Move(oldPath, fullNewPath);
                            RenameProjectFile(oldPath, fullNewPath);
                        }
                        // The whole tree is refreshed from the project root, even when the
                        // selected path matched neither a file nor a directory.
                        RefreshFileTreeFromDirectory(_currentProjectPath, ProjectRoot);
                        ProjectRoot.IsExpanded = true;
                        SetStatus("Renamed.");
                    }
                    catch (Exception ex)
                    {
                        AppendOutput("[ERROR] Rename failed: " + ex.Message);
                    }
                }
            }
        }

        // The project lists a renamed file under its new name, in its place, and its open tab saves to it.
        private void RenameProjectFile(string oldPath, string newPath)
        {
            // File.Exists returns false for a null path, so without a .dme the include list is
            // left alone.
            if (File.Exists(_currentDmePath))
                IdeFileFlow.RenameIncluded(_currentDmePath, oldPath, newPath);
            // The new path is added only when the old one was actually listed, which keeps
            // unlisted files out of the environment.
            if (_loadedEnvironment?.RemoveFile(oldPath) == true)
                _loadedEnvironment.AddFile(newPath);
            // Tabs are keyed by full path, so the tab is removed under its old key and re-added
            // under the new full path; for the active tab, _currentFilePath and the title follow
            // so later saves and runs use the new name.
            if (!_openTabs.TryGetValue(Path.GetFullPath(oldPath), out var tab))
                return;
            RemoveTabKey(tab);
            tab.Path = Path.GetFullPath(newPath);
            _openTabs[tab.Path] = tab;
            UpdateTabDirty(tab);
            if (ReferenceEquals(tab, _activeTab))
            {
                _currentFilePath = tab.Path;
                SetTitle(tab.Path);
            }
        }

        #endregion
    }
}
