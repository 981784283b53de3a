/*
 * Dispatches a built-in procedure call by name to its handler, and implements the handlers for
 * random numbers, min/max, length, byte-based substrings and type tests. Execute is the single
 * entry point. Each handler receives the positional argument list, and only a few arms also use
 * named arguments. rand draws from the class's shared `_random` generator, so every rand call
 * advances the same sequence. min and max expand a lone list argument and then either compare the
 * values pairwise through CompareMinMax or, when every value is a vector, build a component-wise
 * result. length and copytext both measure text in UTF-8 bytes, so their positions agree with each
 * other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace codelanguage
{
    public static partial class BuiltinProcs
    {
        /// <summary>
        /// Matching is an ordinal, case-sensitive string switch, so spelling variants such as
        /// "ckey" and "cKey" need separate arms. Several names share one handler: "lentext" reuses
        /// ExecuteLength, "angle" reuses ExecuteGetAngle, and "Turn" reuses ExecuteTurn. The
        /// named-argument dictionary may be null.
        /// </summary>
        public static CraftValue Execute(
            string name, 
            List<CraftValue> args, 
            IReadOnlyDictionary<string, CraftValue> namedArguments)
        {
            // Only the "input" arm, which forwards the "as" and "in" entries through
            // null-conditional lookups, and the "gradient" arm, which receives the whole
            // dictionary, read named arguments; every other arm ignores them. A name with no arm
            // throws a plain Exception, not the RuntimeError thrown by the min/max comparison.
            return name switch
            {
                // Math
                "rand" => ExecuteRand(args),
                "abs" => ExecuteAbs(args),
                "max" => ExecuteMax(args),
                "min" => ExecuteMin(args),

                // Operations
                "length" => ExecuteLength(args),

                // Lists
                "list" => ExecuteList(args),

                // Text
                "copytext" => ExecuteCopytext(args),

                // Types
                "istype" => ExecuteIstype(args),
                "astype" => ExecuteAstype(args),
                "isnull" => ExecuteIsnull(args),
                "isnum" => ExecuteIsnum(args),
                "istext" => ExecuteIstext(args),
                
                "sleep" => ExecuteSleep(args),

                "pick" => ExecutePick(args),
                "prob" => ExecuteProb(args),
                "locate" => ExecuteLocate(args),
                "view" => ExecuteView(args),
                "range" => ExecuteRange(args),
                "hearers" => ExecuteHearers(args),
                "viewers" => ExecuteViewers(args),
                "flist" => ExecuteFlist(args),
                "fexists" => ExecuteFexists(args),
                "fget" => ExecuteFget(args),
                "file" => ExecuteFile(args),
                "time2text" => ExecuteTime2text(args),
                "sin" => ExecuteSin(args),
                "cos" => ExecuteCos(args),
                "tan" => ExecuteTan(args),
                "sqrt" => ExecuteSqrt(args),
                "log" => ExecuteLog(args),
                "exp" => ExecuteExp(args),
                "floor" => ExecuteFloor(args),
                "ceil" => ExecuteCeil(args),
                "round" => ExecuteRound(args),
                "sign" => ExecuteSign(args),
                "sorttext" => ExecuteSorttext(args),
                "sorttextEx" => ExecuteSorttextEx(args),
                "lentext" => ExecuteLength(args),
                "lowertext" => ExecuteLowertext(args),
                "uppertext" => ExecuteUppertext(args),
                "text" => ExecuteText(args),
                "findtext" => ExecuteFindtext(args),
                "findtextEx" => ExecuteFindtextEx(args),
                "list2params" => ExecuteList2params(args),
                "params2list" => ExecuteParams2list(args),
                "sort" => ExecuteSort(args),
                "filter" => ExecuteFilter(args),
                "map" => ExecuteMap(args),
                "reduce" => ExecuteReduce(args),
                "shuffle" => ExecuteShuffle(args),
                "sum" => ExecuteSum(args),
                "hex2num" => ExecuteHex2Num(args),
                "text2path" => ExecuteText2Path(args),
                "ispath" => ExecuteIsPath(args),
                "fopen" => ExecuteFopen(args),
                "fclose" => ExecuteFclose(args),
                "fread" => ExecuteFread(args),
                "fwrite" => ExecuteFwrite(args),
                "fdel" => ExecuteFdel(args),
                "alert" => ExecuteAlert(args),
                "prompt" => ExecutePrompt(args),
                "input" => ExecuteInputFiltered(args, namedArguments?.GetValueOrDefault("as")?.ToString(), namedArguments?.GetValueOrDefault("in")), // a built input() as T in L
                "output" => ExecuteOutput(args),
                "shell" => ExecuteShell(args),
                "text2num" => ExecuteText2num(args),
                "num2text" => ExecuteNum2text(args),
                "ckey" => ExecuteCkey(args),
                "cKey" => ExecuteCkey(args),
                "replacetext" => ExecuteReplacetext(args, false),
                "replacetextEx" => ExecuteReplacetext(args, true),
                "splittext" => ExecuteSplittext(args),
                "jointext" => ExecuteJointext(args),
                "html_encode" => ExecuteHtmlEncode(args),
                "html_decode" => ExecuteHtmlDecode(args),
                "url_encode" => ExecuteUrlEncode(args),
                "url_decode" => ExecuteUrlDecode(args),
                "lerp" => ExecuteLerp(args),
                "refcount" => ExecuteRefcount(args),
                "matrix" => ExecuteMatrix(args),
                "color" => ExecuteColor(args),
                "savefile" => ExecuteSavefile(args),
                "animate" => ExecuteAnimate(args),
                "browse" => ExecuteBrowse(args),
                "get_step" => ExecuteGetStep(args),
                "get_dir" => ExecuteGetDir(args),
                "get_dist" => ExecuteGetDist(args),
                "bounds_dist" => ExecuteBoundsDist(args),
                "bounds" => ExecuteBounds(args, false),
                "bound_pixloc" => ExecuteBoundPixloc(args),
                "step" => ExecuteStep(args),
                "turn" => ExecuteTurn(args),
                "icon" => ExecuteIcon(args),
                "sound" => ExecuteSound(args),
                "image" => ExecuteImage(args),
                "walk" => ExecuteWalk(args),
                "walk_to" => ExecuteWalkTo(args),
                "walk_away" => ExecuteWalkAway(args),
                "collide" => ExecuteCollide(args),
                "get_step_away" => ExecuteGetStepAway(args),
                "get_step_towards" => ExecuteGetStepTowards(args),
                "get_step_to" => ExecuteGetStepTo(args),
                "step_away" => ExecuteStepAway(args),
                "step_rand" => ExecuteStepRand(args),
                "step_to" => ExecuteStepTo(args),
                "step_towards" => ExecuteStepTowards(args),
                "walk_towards" => ExecuteWalkTowards(args),
                "set_dir" => ExecuteSetDir(args),
                "set_loc" => ExecuteSetLoc(args),
                "rgb" => ExecuteRgb(args),
                "proper" => ExecuteProper(args),
                "cmptext" => ExecuteCmptext(args),
                "issaved" => ExecuteIssaved(args),
                "winset" => ExecuteWinset(args),
                "winget" => ExecuteWinget(args),
                "winexists" => ExecuteWinexists(args),
                "winshow" => ExecuteWinshow(args),
                "set_light" => ExecuteSetLight(args),
                "get_light" => ExecuteGetLight(args),
                "set_tod" => ExecuteSetTod(args),
                "tod" => ExecuteTod(args),
                "flick" => ExecuteFlick(args),
                "stat" => ExecuteStat(args),
                "statpanel" => ExecuteStatpanel(args),
                "ohearers" => ExecuteOhearers(args),
                "ismob" => ExecuteIsType(args, "/mob"),
                "isobj" => ExecuteIsType(args, "/obj"),
                "isturf" => ExecuteIsType(args, "/turf"),
                "isarea" => ExecuteIsType(args, "/area"),
                "isloc" => ExecuteIsType(args, "/atom"),
                "isfile" => ExecuteIsFile(args),
                "isicon" => ExecuteIsType(args, "/icon"),
                "isclient" => ExecuteIsType(args, "/client"),
                "EXCEPTION" => ExecuteException(args),
                "CRASH" => ExecuteCrash(args),
                "isscreen" => ExecuteIsType(args, "/screen"),
                "degrees" => ExecuteDegrees(args),
                "radians" => ExecuteRadians(args),
                "cot" => ExecuteCot(args),
                "arcangle" => ExecuteArcangle(args),
                "isinf" => ExecuteIsInf(args),
                "randseed" => ExecuteRandseed(args),
                "rgbarray" => ExecuteRgbarray(args),
                "rgb2num" => ExecuteRgb2Num(args),
                "icon_width" => ExecuteIconWidth(args),
                "icon_height" => ExecuteIconHeight(args),
                "icon_states" => ExecuteIconStates(args),
                "sound_panning" => ExecuteSoundPanning(args),
                "viewer" => ExecuteViewer(args),
                "eye" => ExecuteEye(args),
                "files" => ExecuteFiles(args),
                "file2text" => ExecuteFile2Text(args),
                "text2file" => ExecuteText2File(args),
                "fcopy" => ExecuteFcopy(args),
                "fkiss" => ExecuteFkiss(args),
                "fmove" => ExecuteFmove(args),
                "alldirs" => ExecuteAlldirs(args),
                "cddir" => ExecuteCddir(args),
                "browse_rsc" => ExecuteBrowseRsc(args),
                "get_steps" => ExecuteGetSteps(args),
                "get_steps_to" => ExecuteGetStepsTo(args),
                "walk_rand" => ExecuteWalkRand(args),
                "get_step_rand" => ExecuteGetStepRand(args),
                "length_char" => ExecuteLengthChar(args),
                "copytext_char" => ExecuteCopytextChar(args),
                "findtext_char" => ExecuteFindtextChar(args),
                "findtextEx_char" => ExecuteFindtextExChar(args),
                "findlasttext_char" => ExecuteFindlasttextChar(args, false),
                "findlasttextEx_char" => ExecuteFindlasttextChar(args, true),
                "replacetext_char" => ExecuteReplacetextChar(args, false),
                "replacetextEx_char" => ExecuteReplacetextChar(args, true),
                "spantext_char" => ExecuteSpantextChar(args, false),
                "nonspantext_char" => ExecuteSpantextChar(args, true),
                "split_char" => ExecuteSplitChar(args),
                "text2ascii_char" => ExecuteText2AsciiChar(args),
                "text2ascii" => ExecuteText2Ascii(args),
                "ascii2text" => ExecuteAscii2Text(args),
                "addtext" => ExecuteAddtext(args),
                "trimtext" => ExecuteTrimtext(args),
                "num2text_radix" => ExecuteNum2TextRadix(args),
                "gradient" => ExecuteGradient(args, namedArguments),
                "getFlatIcon" => ExecuteGetFlatIcon(args),
                "get_angle" => ExecuteGetAngle(args),
                "angle" => ExecuteGetAngle(args),
                "md5" => ExecuteMd5(args),
                "sha1" => ExecuteSha1(args),
                "sha256" => ExecuteSha256(args),
                "sha384" => ExecuteSha384(args),
                "sha512" => ExecuteSha512(args),
                "sortTim" => ExecuteSortTim(args),
                "listclearnulls" => ExecuteListClearNulls(args),
                "copyfile" => ExecuteCopyFile(args),
                "copydir" => ExecuteCopyDir(args),
                "foldtext" => ExecuteFoldText(args),
                "unfoldtext" => ExecuteUnfoldText(args),
                "json_encode" => ExecuteJsonEncode(args),
                "json_decode" => ExecuteJsonDecode(args),
                "json_parse" => ExecuteJsonParse(args),
                "csv2list" => ExecuteCsv2List(args),
                "list2csv" => ExecuteList2Csv(args),
                "regex_match" => ExecuteRegexMatch(args),
                "regex_replace" => ExecuteRegexReplace(args),
                "regex_find" => ExecuteRegexFind(args),
                "regex_split" => ExecuteRegexSplit(args),
                "link" => ExecuteLink(args),
                "unlink" => ExecuteUnlink(args),
                "Export" => ExecuteExport(args),
                "Import" => ExecuteImport(args),
                "debug" => ExecuteDebug(args),
                "profile" => ExecuteProfile(args),
                "arccos" => ExecuteArccos(args),
                "arcsin" => ExecuteArcsin(args),
                "arctan" => ExecuteArctan(args),
                "arglist" => ExecuteArglist(args),
                "arguments" => ExecuteArguments(args),
                "alist" => ExecuteAlist(args),
                "clamp" => ExecuteClamp(args),
                "ckeyEx" => ExecuteCkeyEx(args),
                "cmptextEx" => ExecuteCmptextEx(args),
                "fcopy_rsc" => ExecuteFcopyRsc(args),
                "findlasttext" => ExecuteFindlasttext(args),
                "findlasttextEx" => ExecuteFindlasttextEx(args),
                "fract" => ExecuteFract(args),
                "ftime" => ExecuteFtime(args),
                "ftp" => ExecuteFtp(args),
                "generator" => ExecuteGenerator(args),
                "hascall" => ExecuteHascall(args),
                "islist" => ExecuteIslist(args),
                "ismovable" => ExecuteIsmovable(args),
                "isnan" => ExecuteIsnan(args),
                "ispointer" => ExecuteIspointer(args),
                "load_ext" => ExecuteLoadExt(args),
                "load_resource" => ExecuteLoadResource(args),
                "nameof" => ExecuteNameof(args),
                "newlist" => ExecuteNewlist(args),
                "noise_hash" => ExecuteNoiseHash(args),
                "nonspantext" => ExecuteNonspantext(args),
                "obounds" => ExecuteObounds(args),
                "orange" => ExecuteOrange(args),
                "oview" => ExecuteOview(args),
                "oviewers" => ExecuteOviewers(args),
                "pixloc" => ExecutePixloc(args),
                "rand_seed" => ExecuteRandSeed(args),
                "ref" => ExecuteRef(args),
                "regex" => ExecuteRegex(args),
                "REGEX_QUOTE" => ExecuteRegexQuote(args),
                "roll" => ExecuteRoll(args),
                "run" => ExecuteRun(args),
                "shutdown" => ExecuteShutdown(args),
                "spantext" => ExecuteSpantext(args),
                "splicetext" => ExecuteSplicetext(args),
                "trunc" => ExecuteTrunc(args),
                "typesof" => ExecuteTypesof(args),
                "values_cut_over" => ExecuteValuesCutOver(args),
                "values_cut_under" => ExecuteValuesCutUnder(args),
                "values_dot" => ExecuteValuesDot(args),
                "values_product" => ExecuteValuesProduct(args),
                "values_sum" => ExecuteValuesSum(args),
                "vector" => ExecuteVector(args),
                "winclone" => ExecuteWinclone(args),
                "missile" => ExecuteMissile(args),
                "initial" => ExecuteInitial(args),
                "startup" => ExecuteStartup(args),
                "ASSERT" => ExecuteAssert(args),
                "del" => ExecuteDel(args),
                "block" => ExecuteBlock(args),
                "call" => ExecuteCall(args),
                "call_ext" => ExecuteCallExt(args),
                "ClearMedal" => ExecuteClearMedal(args),
                "GetConfig" => ExecuteGetConfig(args),
                "GetMedal" => ExecuteGetMedal(args),
                "GetScores" => ExecuteGetScores(args),
                "IsBanned" => ExecuteIsBanned(args),
                "OpenPort" => ExecuteOpenPort(args),
                "Reboot" => ExecuteReboot(args),
                "Repop" => ExecuteRepop(args),
                "SetConfig" => ExecuteSetConfig(args),
                "SetMedal" => ExecuteSetMedal(args),
                "SetScores" => ExecuteSetScores(args),
                "ExportText" => ExecuteExportText(args),
                "ImportText" => ExecuteImportText(args),
                "Lock" => ExecuteLock(args),
                "Unlock" => ExecuteUnlock(args),
                "Flush" => ExecuteFlush(args),
                "Blend" => ExecuteBlend(args),
                "Crop" => ExecuteCrop(args),
                "DrawBox" => ExecuteDrawBox(args),
                "Flip" => ExecuteFlip(args),
                "GetPixel" => ExecuteGetPixel(args),
                "Height" => ExecuteHeight(args),
                "IconStates" => ExecuteIconStates(args),
                "Insert" => ExecuteInsert(args),
                "MapColors" => ExecuteMapColors(args),
                "Scale" => ExecuteScale(args),
                "SetIntensity" => ExecuteSetIntensity(args),
                "Shift" => ExecuteShift(args),
                "SwapColor" => ExecuteSwapColor(args),
                "Turn" => ExecuteTurn(args),
                "Width" => ExecuteWidth(args),
                "Play" => ExecutePlay(args),
                "Stop" => ExecuteStop(args),
                "SoundQuery" => ExecuteSoundQuery(args),
                "Add" => ExecuteListAdd(args),
                "Remove" => ExecuteListRemove(args),
                "Find" => ExecuteListFind(args),
                "Sort" => ExecuteListSort(args),
                "Shuffle" => ExecuteListShuffle(args),
                "Cut" => ExecuteListCut(args),
                "Swap" => ExecuteListSwap(args),
                "Click" => ExecuteClick(args),
                "DblClick" => ExecuteDblClick(args),
                "Enter" => ExecuteEnter(args),
                "Entered" => ExecuteEntered(args),
                "Exit" => ExecuteExit(args),
                "Exited" => ExecuteExited(args),
                "Cross" => ExecuteCross(args),
                "Crossed" => ExecuteCrossed(args),
                "Uncross" => ExecuteUncross(args),
                "Uncrossed" => ExecuteUncrossed(args),
                "MouseDown" => ExecuteMouseDown(args),
                "MouseDrag" => ExecuteMouseDrag(args),
                "MouseDrop" => ExecuteMouseDrop(args),
                "MouseEntered" => ExecuteMouseEntered(args),
                "MouseExited" => ExecuteMouseExited(args),
                "MouseMove" => ExecuteMouseMove(args),
                "MouseUp" => ExecuteMouseUp(args),
                "MouseWheel" => ExecuteMouseWheel(args),
                "Stat" => ExecuteStatProc(args),
                "Read" => ExecuteRead(args),
                "Write" => ExecuteWrite(args),

                _ => throw new Exception($"Unknown built-in proc '{name}'.")
            };
        }

        /// <summary>
        /// With no arguments it returns a fraction from NextDouble. With one argument N it returns
        /// an integer from 0 to N inclusive, and with two it returns an integer between them
        /// inclusive. Any arguments after the second are ignored.
        /// </summary>
        private static CraftValue ExecuteRand(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromNumber(_random.NextDouble());
            // The (int) cast truncates toward zero, so rand(3.9) draws from 0..3, and rand(-5)
            // draws from -5..0 after NextInclusive swaps the bounds.
            if (args.Count == 1) return CraftValue.FromNumber(NextInclusive(0, (int)args[0].ToNumber()));
            return CraftValue.FromNumber(NextInclusive((int)args[0].ToNumber(), (int)args[1].ToNumber()));
        }

        /// <summary>
        /// Returns a uniformly drawn integer in the closed range [min, max], in whichever order the
        /// bounds arrive.
        /// </summary>
        private static int NextInclusive(int min, int max)
        {
            // Swapping the bounds lets rand(6, 1) behave exactly like rand(1, 6) instead of
            // passing an inverted range to the generator.
            if (min > max) (min, max) = (max, min);
            // NextInt64 takes an exclusive upper bound, so 1 is added. The addition is done in
            // long, so max = int.MaxValue cannot overflow. For rand(1, 6) the call is NextInt64(1,
            // 7), which yields 1 through 6. The cast back to int is lossless because the result
            // never exceeds max.
            return (int)_random.NextInt64(min, max + 1L);
        }

        /// <summary>
        /// With no argument this returns null rather than 0. Otherwise the first argument is
        /// converted with ToNumber and any later arguments are ignored.
        /// </summary>
        private static CraftValue ExecuteAbs(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.Null();
            double val = args[0].ToNumber();
            return CraftValue.FromNumber(Math.Abs(val));
        }

        /// <summary>
        /// Returns the largest argument as the original value, not a converted copy, so max of
        /// texts returns text.
        /// </summary>
        private static CraftValue ExecuteMax(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.Null();

            // A single list argument is spread into its elements. The indexed items are used when
            // there are any; otherwise the associative values are used. A list holding both kinds
            // therefore contributes only its indexed items.
            if (args.Count == 1 && args[0].Type == "list")
            {
                var list = args[0];
                if (list.ListItems.Count > 0) args = list.ListItems.ToList();
                else args = list.ListAssociative.Values.ToList();
            }

            // An empty list argument ends here with null, because the loop below needs at least
            // one element to seed the result.
            if (args.Count == 0) return CraftValue.Null();
            // A component-wise result is built only when every value is a vector. A mix of vectors
            // and numbers falls through to CompareMinMax, which throws for the vector.
            if (args.All(arg => TypeRegistry.IsSubtypeOf(arg.Type, "/vector"))) return ExecuteVectorExtrema(args, true);
            
            // The result is seeded with the first value and replaced only on a strictly greater
            // value, so the earliest of equal values wins. For example, max(1, 5, 3) moves the
            // result from 1 to 5, then keeps 5 because 3 is not greater.
            CraftValue best = args[0];
            foreach (var arg in args.Skip(1))
            {
                if (CompareMinMax(arg, best) > 0)
                {
                    best = arg;
                }
            }
            return best;
        }

        /// <summary>
        /// Mirrors ExecuteMax, including the list expansion, the vector path and the null returns,
        /// but keeps the smallest value.
        /// </summary>
        private static CraftValue ExecuteMin(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.Null();

            if (args.Count == 1 && args[0].Type == "list")
            {
                var list = args[0];
                if (list.ListItems.Count > 0) args = list.ListItems.ToList();
                else args = list.ListAssociative.Values.ToList();
            }

            if (args.Count == 0) return CraftValue.Null();
            // As in ExecuteMax, the vector path runs only when all values are vectors, and it
            // produces the per-axis minimum.
            if (args.All(arg => TypeRegistry.IsSubtypeOf(arg.Type, "/vector"))) return ExecuteVectorExtrema(args, false);

            CraftValue best = args[0];
            foreach (var arg in args.Skip(1))
            {
                // A strict less-than keeps the earliest of equal minima.
                if (CompareMinMax(arg, best) < 0)
                {
                    best = arg;
                }
            }
            return best;
        }

        /// <summary>
        /// Orders two values for min/max. Two numbers compare numerically, and two texts compare by
        /// ordinal code point. Null pairs with either kind, because it counts as both number-like
        /// and text-like.
        /// </summary>
        private static int CompareMinMax(CraftValue left, CraftValue right)
        {
            bool leftNumberLike = left.Type is "num" or "null";
            bool rightNumberLike = right.Type is "num" or "null";
            bool leftTextLike = left.Type is "text" or "null";
            bool rightTextLike = right.Type is "text" or "null";

            // Numeric pairs go through double.CompareTo, which ranks NaN below every other number.
            // As a result, min picks NaN over any other number, and max picks any other number
            // over NaN.
            if (leftNumberLike && rightNumberLike)
                return left.ToNumber().CompareTo(right.ToNumber());
            
            // The ordinal comparison is case-sensitive by code point, so "Z" sorts before "a".
            if (leftTextLike && rightTextLike)
                return string.Compare(left.ToString(), right.ToString(), StringComparison.Ordinal);
            
            // Any other pairing, such as a number against text or a list against anything, is an
            // error rather than an arbitrary order.
            throw new RuntimeError($"min/max cannot compare values of type '{left.Type}' and '{right.Type}'.");
        }

        /// <summary>
        /// Builds a new vector whose each axis is the maximum (or minimum) of that axis across all
        /// the given vectors. For example, max of (1,5) and (4,2) gives (4,5).
        /// </summary>
        private static CraftValue ExecuteVectorExtrema(IReadOnlyList<CraftValue> vectors, bool max)
        {
            // The result has as many axes as the longest input. A vector whose "len" reads as null
            // counts as 2-dimensional.
            int length = vectors.Max(vector => (int)(vector.GetVar("len")?.ToNumber() ?? 2));
            var values = new List<CraftValue>(length);
            // Axes are read by name in this fixed order, so index 0 is x, 1 is y and 2 is z.
            string[] axes = ["x", "y", "z"];
            for (int i = 0; i < length; i++)
            {
                // An axis that reads as null counts as 0. This lets a 2-D and a 3-D vector be
                // combined, the shorter one contributing 0 for z.
                double value = vectors[0].GetVar(axes[i])?.ToNumber() ?? 0;
                foreach (var candidate in vectors.Skip(1))
                {
                    double candidateValue = candidate.GetVar(axes[i])?.ToNumber() ?? 0;
                    value = max ? Math.Max(value, candidateValue) : Math.Min(value, candidateValue);
                }
                values.Add(CraftValue.FromNumber(value));
            }
            // The collected components go through the same constructor as the "vector" built-in,
            // so the result is an ordinary vector value.
            return ExecuteVector(values);
        }

        /// <summary>
        /// Returns a size whose meaning depends on the argument type. A list gives its element
        /// count, a file gives its size on disk, a vector gives its dimension count, and anything
        /// else gives its text length in UTF-8 bytes, so "é" has length 2.
        /// </summary>
        private static CraftValue ExecuteLength(List<CraftValue> args)
        {
            // A call with no arguments returns 0 instead of failing.
            if (args.Count == 0) return CraftValue.FromNumber(0);
            
            var val = args[0];

            if (val.Type == "list")
            {
                // The larger of the indexed and associative counts is returned, not their sum. A
                // list with 3 items and 5 keyed entries reports 5.
                int indexedLen = val.ListItems.Count;
                int assocLen = val.ListAssociative.Count;
                return CraftValue.FromNumber(Math.Max(indexedLen, assocLen));
            }

            // The file test matches the "/file" type and its subtypes by prefix. The value's text
            // is used as the path.
            if (val.Type == "/file" || val.Type.StartsWith("/file/", StringComparison.Ordinal))
            {
                try
                {
                    // A path that does not exist gives 0 rather than an error.
                    return CraftValue.FromNumber(File.Exists(val.ToString()) ? new FileInfo(val.ToString()).Length : 0);
                }
                catch
                {
                    // Any exception while reading file information, such as an invalid path or
                    // denied access, also gives 0, so length never throws for files.
                    return CraftValue.FromNumber(0);
                }
            }

            // A vector without a "len" variable is treated as 2-dimensional, matching the default
            // in ExecuteVectorExtrema.
            if (TypeRegistry.IsSubtypeOf(val.Type, "/vector")) return val.GetVar("len") ?? CraftValue.FromNumber(2);
            // Text length is counted in UTF-8 bytes
            return CraftValue.FromNumber(System.Text.Encoding.UTF8.GetByteCount(val.ToString()));
        }

        /// <summary>
        /// Extracts a substring by 1-based UTF-8 byte positions, with the end position exclusive.
        /// For example, copytext("hello", 2, 4) gives "el". Because positions are bytes, cutting
        /// inside a multi-byte character yields a broken sequence, which Encoding.UTF8 decodes as a
        /// replacement character.
        /// </summary>
        private static CraftValue ExecuteCopytext(List<CraftValue> args)
        {
            // With no arguments it returns empty text. The first argument is converted to text, so
            // numbers can be sliced too.
            if (args.Count == 0) return CraftValue.FromString("");
            string str = args[0].ToString();
            
            // copytext(string, start = 1, end = 0)
            int start = args.Count > 1 ? (int)args[1].ToNumber() : 1;
            // A negative start or end counts back from the end of the byte array.
            int end = args.Count > 2 ? (int)args[2].ToNumber() : 0; // 0 means until end or entire string

            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(str);
            int len = byteArray.Length;

            // Worked example: for "hello" (len 5), start 2 gives index 1, start -3 gives index 2
            // so the result is "llo", and start 0 gives -1, which the clamp below raises to 0.
            int startIdx = start < 0 ? len + start : start - 1;
            // An end of 0 means the whole remainder. An end of -1 stops before the last byte, so
            // copytext("hello", 1, -1) gives "hell".
            int endIdx = end == 0 ? len : (end < 0 ? len + end : end - 1);

            // Clamp indices
            if (startIdx < 0) startIdx = 0;
            // A start past the end is pinned to len, which produces empty text instead of an
            // out-of-range error from GetString.
            if (startIdx > len) startIdx = len;
            // An end before the start collapses the range to empty text instead of a negative
            // count.
            if (endIdx < startIdx) endIdx = startIdx;
            if (endIdx > len) endIdx = len;

            // After clamping, startIdx + count never exceeds len, so the decode below stays within
            // the array.
            int count = endIdx - startIdx;
            
            // Extract byte segment and convert back to UTF-8 string
            string resultStr = System.Text.Encoding.UTF8.GetString(byteArray, startIdx, count);
            return CraftValue.FromString(resultStr);
        }

        /// <summary>
        /// With fewer than two arguments this is false. The second argument may be a value whose
        /// type is a path, in which case its type is used, or text naming a path.
        /// </summary>
        private static CraftValue ExecuteIstype(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromBool(false);
            return CraftValue.FromBool(IsInstanceOfType(args[0], GetTypePath(args[1])));
        }

        /// <summary>
        /// With a single argument the value is returned unchanged, and with none the result is
        /// null. Otherwise the value itself is returned when it is an instance of the type, and
        /// null when it is not, so callers can test the result for null.
        /// </summary>
        private static CraftValue ExecuteAstype(List<CraftValue> args)
        {
            if (args.Count == 1) return args[0];
            if (args.Count < 2) return CraftValue.Null();
            var value = args[0];
            if (!IsInstanceOfType(value, GetTypePath(args[1]))) return CraftValue.Null();
            return value;
        }

        /// <summary>
        /// When a value's own type begins with "/", that type path is returned, so passing an
        /// object means "its type". Otherwise the value's text is taken as the path.
        /// </summary>
        private static string GetTypePath(CraftValue type)
        {
            return type.Type.StartsWith("/", StringComparison.Ordinal) ? type.Type : type.ToString();
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the world and list pairs are tested
        /// separately. These two value types are not path types, so they need these explicit cases
        /// before the registry lookup.
        /// </summary>
        internal static bool IsInstanceOfType(CraftValue value, string typePath)
        {
            // The singleton `world` value is an instance of /world, a list value of /list.
            if (value.Type == "world" && typePath == "/world" || value.Type == "list" && typePath == "/list") return true;
            return TypeRegistry.IsSubtypeOf(value.Type, typePath);
        }
        /// <summary>
        /// A call with no argument counts as null and returns true.
        /// </summary>
        private static CraftValue ExecuteIsnull(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromBool(true);
            return CraftValue.FromBool(args[0].Type == "null");
        }

        /// <summary>
        /// Only values whose type is "num" count. Text that looks numeric, such as "42", returns
        /// false.
        /// </summary>
        private static CraftValue ExecuteIsnum(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromBool(false);
            return CraftValue.FromBool(args[0].Type == "num");
        }
    }
}
