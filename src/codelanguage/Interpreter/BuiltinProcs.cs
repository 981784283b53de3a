using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace codelanguage
{
    public static partial class BuiltinProcs
    {
        private static Random _random = new();
        private static readonly AsyncLocal<BuiltinProcsContext?> _currentContext = new();
        private static readonly ConcurrentDictionary<string, Func<List<CraftValue>, CraftValue>> _externalFunctions = new(StringComparer.OrdinalIgnoreCase);

        // Window & TopicCall state
        private static readonly Dictionary<string, Dictionary<string, string>> _windowProperties = new();
        private static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _windowElementProperties = new();
#if WINDOWS
        private static readonly Dictionary<string, System.Windows.Window> _browserWindows = new();
#endif
        private static readonly Dictionary<string, Dictionary<string, DateTime>> _flickStates = new();
        private static readonly Dictionary<string, System.Threading.Timer> _flickTimers = new(); // Track flick timers
        private static readonly Dictionary<string, List<string>> _statPanelContents = new();
        private static readonly Dictionary<string, Dictionary<string, List<string>>> _statPanelContentsByClient = new(); // By-client stat panels
        private static readonly object _statLock = new object();
        private static string _currentStatPanel = "Stats"; // the panel stat(name, value) adds to
        private static readonly Dictionary<string, (string duration, string loop, string sound, DateTime start)> _animatingAtoms = new();
        private static int _lightCounter = 0;

        private static readonly HashSet<string> _builtinNames = new(StringComparer.Ordinal)
        {
            "rand", "abs", "max", "min", "length", "copytext", "istype", "isnull", "isnum", "istext",
            "sleep", "list", "pick", "prob", "locate", "view", "range", "hearers", "fexists", "fget",
            "file", "time2text", "sin", "cos", "tan", "sqrt", "log", "exp", "floor", "ceil",
            "round", "sign", "sorttext", "lowertext", "uppertext", "text", "findtext", "findtextEx", "list2params", "params2list", "sort",
            "filter", "map", "reduce", "shuffle", "sum", "hex2num", "text2path", "ispath", "fopen", "fclose",
            "fread", "fwrite", "fdel", "alert", "prompt", "input", "output", "shell", "text2num", "num2text",
            "ckey", "cKey", "replacetext", "replacetextEx", "splittext", "jointext", "html_encode", "html_decode", "url_encode", "url_decode",
            "lerp", "refcount", "matrix", "color", "savefile", "animate", "browse", "get_step", "flist", "lentext",
            "sorttextEx", "viewers", "get_step_to", "step_away", "step_rand", "step_to", "step_towards", "walk_towards", "get_dir", "get_dist",
            "bounds", "bounds_dist", "step", "turn", "icon", "sound", "image", "walk", "walk_to", "walk_away",
            "collide", "get_step_away", "get_step_towards", "set_dir", "set_loc", "rgb", "proper", "cmptext", "issaved", "winset",
            "winget", "winexists", "winshow", "set_light", "get_light", "set_tod", "tod", "flick", "stat", "statpanel",
            "ohearers", "ismob", "isobj", "isturf", "isarea", "isloc", "isfile", "isicon", "isclient", "EXCEPTION",
            "CRASH", "isscreen", "degrees", "radians", "cot", "arcangle", "isinf", "randseed", "rgbarray", "rgb2num",
            "icon_width", "icon_height", "icon_states", "sound_panning", "viewer", "eye", "files", "file2text", "text2file", "fcopy",
            "fkiss", "fmove", "alldirs", "cddir", "browse_rsc", "get_steps", "get_steps_to", "walk_rand", "get_step_rand", "length_char",
            "copytext_char", "findtext_char", "findtextEx_char", "findlasttext_char", "findlasttextEx_char", "replacetext_char", "replacetextEx_char", "spantext_char", "nonspantext_char", "split_char",
            "text2ascii_char", "text2ascii", "ascii2text", "addtext", "trimtext", "num2text_radix", "gradient", "getFlatIcon", "get_angle", "angle",
            "md5", "sha1", "sha256", "sha384", "sha512", "sortTim", "listclearnulls", "copyfile", "copydir", "foldtext",
            "unfoldtext", "json_encode", "json_decode", "json_parse", "csv2list", "list2csv", "regex_match", "regex_replace", "regex_find", "regex_split",
            "link", "unlink", "Export", "Import", "debug", "profile", "arccos", "arcsin", "arctan", "arglist",
            "arguments", "alist", "clamp", "ckeyEx", "cmptextEx", "fcopy_rsc", "findlasttext", "findlasttextEx", "floor", "fract",
            "ftime", "ftp", "generator", "hascall", "islist", "ismovable", "isnan", "ispointer", "jointext", "load_ext",
            "load_resource", "nameof", "newlist", "noise_hash", "nonspantext", "obounds", "bound_pixloc", "astype", "orange", "oview",
            "oviewers", "pixloc", "rand_seed", "ref", "regex", "REGEX_QUOTE", "roll", "run", "shutdown", "spantext",
            "splicetext", "tan", "trunc", "typesof", "values_cut_over", "values_cut_under", "values_dot", "values_product", "values_sum", "vector",
            "winclone", "missile", "initial", "startup", "ASSERT", "block", "del", "call", "call_ext", "browse",
            "browse_rsc", "winset", "winget", "winexists", "winshow", "winclone", "ClearMedal", "GetConfig", "GetMedal", "GetScores",
            "IsBanned", "OpenPort", "Reboot", "Repop", "SetConfig", "SetMedal", "SetScores", "ExportText", "ImportText", "Lock",
            "Unlock", "Flush", "Read", "Write", "Blend", "Crop", "DrawBox", "Flip", "GetPixel", "Height",
            "IconStates", "Insert", "MapColors", "Scale", "SetIntensity", "Shift", "SwapColor", "Turn", "Width", "Play",
            "Stop", "SoundQuery", "Add", "Remove", "Find", "Sort", "Shuffle", "Cut", "Swap", "Export",
            "Import", "Read", "Write"
        };

        private static readonly Dictionary<string, FileStream> _openFiles = new();
        private static readonly Dictionary<string, CraftValue> _configValues = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, CraftValue> _medalValues = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, CraftValue> _scoreValues = new(StringComparer.OrdinalIgnoreCase);

        internal static SavefileData? ResolveSavefileParent(SavefileData root, string key, bool create)
        {
            string[] segments = key.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                return root;
            }

            SavefileData current = root;
            for (int i = 0; i < segments.Length - 1; i++)
            {
                SavefileData? next = create ? current.CreateChild(segments[i]) : current.GetChild(segments[i]);
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        internal static (double angle, double scale, double offsetX, double offsetY) DecomposeMatrix(double matrixA, double matrixB, double matrixD, double matrixE, double scaleX)
        {
            double cos = matrixA / scaleX;
            double sin = -matrixD / scaleX;
            return (Math.Atan2(sin, cos), scaleX, cos * matrixB - sin * matrixE, sin * matrixB + cos * matrixE);
        }
    }
}
