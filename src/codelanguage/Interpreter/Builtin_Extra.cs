using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace codelanguage
{
    public class BuiltinProcsContext
    {
        public Interpreter? Interpreter { get; set; }
        public Func<CraftValue, IReadOnlyList<CraftValue>, CraftValue>? ProcInvoker { get; set; }
        public Func<string, string, string, string>? InputCallback { get; set; }
        public Func<string, bool>? ShellAuthorization { get; set; }
        public Func<string, string, string, string, string, string>? AlertCallback { get; set; }
        public Action<double>? SleepAction { get; set; }
        public Action<string>? OutputCallback { get; set; }
        public Action<CraftValue, CraftValue>? BumpTrigger { get; set; }
        public Func<CraftValue, CraftValue, CraftValue, bool>? EnterCheck { get; set; }
        public Func<CraftValue, CraftValue, CraftValue, bool>? ExitCheck { get; set; }
        public Func<CraftValue, string, List<CraftValue>, CraftValue>? ObjectProcInvoker { get; set; }
        public Action<CraftValue, CraftValue, CraftValue, IReadOnlyList<CraftValue>, IReadOnlyList<CraftValue>>? MovementCompletedAction { get; set; }
        public Func<CraftValue, string, CraftValue, CraftValue>? MovementOverlapProcAction { get; set; }
        public Func<CraftValue>? ClientAccessor { get; set; }
        public Func<CraftValue>? SrcAccessor { get; set; }
        public Func<CraftValue>? UsrAccessor { get; set; }
        public Func<IReadOnlyList<CraftValue>>? ArgumentsAccessor { get; set; }
        public Func<CraftValue>? WorldAccessor { get; set; }
        public Action<string, string, Dictionary<string, string>?>? TopicCallback { get; set; }
        public SoundService? SoundService { get; set; } = SoundService.Shared;
        public int LightCounter { get; set; }
        public Action<CraftValue>? WalkRandAction { get; set; }
        public Action<CraftValue, int, int, double>? WalkCommandAction { get; set; }
        public Action<CraftValue, CraftValue, int>? VectorWalkCommandAction { get; set; }
        public Action<CraftValue, CraftValue, bool, int, int, double>? TargetWalkCommandAction { get; set; }
        public Action<CraftValue, CraftValue, int, int, double>? AwayWalkCommandAction { get; set; }
        public Action<CraftValue, int, double>? RandomWalkCommandAction { get; set; }
        public Action<CraftValue, int>? StepAction { get; set; }
        public string ResourceRoot { get; set; } = System.Environment.CurrentDirectory;
        public bool TrustedMode { get; set; } = true;
        public Dictionary<string, Dictionary<string, string>> WindowProperties { get; } = new();
        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> WindowElementProperties { get; } = new();
#if WINDOWS
        public Dictionary<string, System.Windows.Window> BrowserWindows { get; } = new();
#endif
        public Dictionary<string, Dictionary<string, DateTime>> FlickStates { get; } = new();
        public Dictionary<string, System.Threading.Timer> FlickTimers { get; } = new();
        public Dictionary<string, List<string>> StatPanelContents { get; } = new();
        public Dictionary<string, Dictionary<string, List<string>>> StatPanelContentsByClient { get; } = new();
        public Dictionary<string, (string duration, string loop, string sound, DateTime start)> AnimatingAtoms { get; } = new();
        public object StatLock { get; } = new();
    }
}
