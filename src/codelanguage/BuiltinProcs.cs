using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using codelanguage;

namespace codelanguage
{
    /// <summary>
    /// Built-in procedures for the Lucent interpreter.
    /// These are procedures that are always available without being explicitly defined.
    /// </summary>
    public static partial class BuiltinProcs
    {
        // Fallback references for when a call happens outside of an active script execution context.
        // Normal runtime execution uses the AsyncLocal-backed context so multiple clients can share the app safely.
        private static System.Func<string, string, string, string>? _globalInputCallback;
        private static NetworkServer? _openPortServer;
        private const int MaximumRuntimeIconDimension = 4096;

        /// <summary>
        /// Registers a named external function that can be called as get [[name]]
        /// </summary>
        public static void RegisterExternalFunction(string name, System.Func<List<CraftValue>, CraftValue> function)
        {
            _externalFunctions[name] = function;
        }

        /// <summary>
        /// Registers a library-specific external function that can be called as get [[library:functionName]].
        /// </summary>
        public static void RegisterExternalFunction(string library, string functionName, System.Func<List<CraftValue>, CraftValue> function)
        {
            _externalFunctions[GetExternalFunctionKey(library, functionName)] = function;
        }

        public static bool UnregisterExternalFunction(string name)
        {
            return _externalFunctions.TryRemove(name, out _);
        }

        public static bool UnregisterExternalFunction(string library, string functionName)
        {
            return _externalFunctions.TryRemove(GetExternalFunctionKey(library, functionName), out _);
        }

        private static string GetExternalFunctionKey(string library, string functionName)
        {
            return library.Trim() + "\x1f" + functionName.Trim();
        }

        internal static bool TryExternalFunction(string name, List<CraftValue> args, out CraftValue result)
        {
            if (_externalFunctions.TryGetValue(name, out var fn))
            {
                result = fn(args);
                return true;
            }
            result = CraftValue.Null();
            return false;
        }

        internal static bool IsExternalFunctionRegistered(string library, string functionName)
        {
            return _externalFunctions.ContainsKey(GetExternalFunctionKey(library, functionName)) ||
                   _externalFunctions.ContainsKey(functionName);
        }

        internal static bool TryExternalFunction(string library, string functionName, List<CraftValue> args, out CraftValue result)
        {
            if (_externalFunctions.TryGetValue(GetExternalFunctionKey(library, functionName), out var fn) ||
                _externalFunctions.TryGetValue(functionName, out fn))
            {
                result = fn(args);
                return true;
            }

            result = CraftValue.Null();
            return false;
        }

        /// <summary>
        /// Context for the current script execution, providing access to the client, world, and UI callbacks.
        /// </summary>
        public static BuiltinProcsContext? CurrentContext
        {
            get => _currentContext.Value;
            set => _currentContext.Value = value;
        }

        /// <summary>
        /// Callback invoked when input [message] is called from script without a skin parameter.
        /// Set this before running interpreter code to handle input requests.
        /// Returns null if no callback is set, causing input to return empty string.
        /// </summary>
        public static System.Func<string, string, string, string>? InputCallback
        {
            get => _currentContext.Value?.InputCallback ?? _globalInputCallback;
            set
            {
                if (_currentContext.Value != null)
                {
                    _currentContext.Value.InputCallback = value;
                }
                else
                {
                    _globalInputCallback = value;
                }
            }
        }

        /// <summary>
        /// Callback invoked by <c>alert()</c>.
        /// The parameters are title, message, button1, button2, and button3.
        /// </summary>
        public static System.Func<string, string, string, string, string, string>? AlertCallback
        {
            get => _currentContext.Value?.AlertCallback;
            set { if (_currentContext.Value != null) _currentContext.Value.AlertCallback = value; }
        }


        /// <summary>
        /// Callback invoked by <c>sleep</c> to wait for a number of seconds.
        /// Runtimes can map this to Thread.Sleep, Task.Delay, or another appropriate delay mechanism.
        /// </summary>
        public static System.Action<double>? SleepAction
        {
            get => _currentContext.Value?.SleepAction;
            set { if (_currentContext.Value != null) _currentContext.Value.SleepAction = value; }
        }

        /// <summary>
        /// Callback invoked to print output to the console.
        /// Set this before running interpreter code to receive output.
        /// </summary>
        public static System.Action<string>? OutputCallback
        {
            get => _currentContext.Value?.OutputCallback;
            set { if (_currentContext.Value != null) _currentContext.Value.OutputCallback = value; }
        }

        /// <summary>
        /// Callback for bump triggers when an object bumps into another.
        /// Parameters: (bumperObject, bumpedObject).
        /// </summary>
        public static System.Action<CraftValue, CraftValue>? BumpTrigger
        {
            get => _currentContext.Value?.BumpTrigger;
            set { if (_currentContext.Value != null) _currentContext.Value.BumpTrigger = value; }
        }

        /// <summary>
        /// Callback to check if an object can enter a destination tile.
        /// Parameters: (destinationOwner, destinationPosition, movingObject).
        /// </summary>
        public static System.Func<CraftValue, CraftValue, CraftValue, bool>? EnterCheck
        {
            get => _currentContext.Value?.EnterCheck;
            set { if (_currentContext.Value != null) _currentContext.Value.EnterCheck = value; }
        }

        /// <summary>
        /// Callback to check if an object can leave its current tile.
        /// Parameters: (currentOwner, currentPosition, movingObject).
        /// </summary>
        public static System.Func<CraftValue, CraftValue, CraftValue, bool>? ExitCheck
        {
            get => _currentContext.Value?.ExitCheck;
            set { if (_currentContext.Value != null) _currentContext.Value.ExitCheck = value; }
        }

        /// <summary>
        /// Callback invoked after a single-tile movement finishes.
        /// </summary>
        public static System.Action<CraftValue, CraftValue, CraftValue, IReadOnlyList<CraftValue>, IReadOnlyList<CraftValue>>? MovementCompletedAction
        {
            get => _currentContext.Value?.MovementCompletedAction;
            set { if (_currentContext.Value != null) _currentContext.Value.MovementCompletedAction = value; }
        }

        /// <summary>
        /// Callback to invoke a proc on a world object.
        /// Parameters: (worldObject, procName, arguments) -> returnValue.
        /// If null, object proc/verb calls are unavailable.
        /// </summary>
        public static System.Func<CraftValue, string, List<CraftValue>, CraftValue>? ObjectProcInvoker
        {
            get => _currentContext.Value?.ObjectProcInvoker;
            set { if (_currentContext.Value != null) _currentContext.Value.ObjectProcInvoker = value; }
        }

        /// <summary>
        /// Callback invoked on objects overlapping after a move/teleport.
        /// Parameters: (overlappingObject, procName, movedObject) -> return value.
        /// procName is "Enter", "Leave", "Bump", "Bumped".
        /// If null, movement overlap effects are no-ops (special tiles will not
        /// invoke the user's proc). This is opt-in so non-client runtimes and
        /// existing tests do not start invoking procs unexpectedly.
        /// </summary>
        public static System.Func<CraftValue, string, CraftValue, CraftValue>? MovementOverlapProcAction
        {
            get => _currentContext.Value?.MovementOverlapProcAction;
            set { if (_currentContext.Value != null) _currentContext.Value.MovementOverlapProcAction = value; }
        }

        /// <summary>
        /// The sound designer service for queuing sound effects.
        /// Set this before running interpreter code to enable sound playback.
        /// </summary>
        public static SoundService? SoundService
        {
            get => _currentContext.Value?.SoundService;
            set { if (_currentContext.Value != null) _currentContext.Value.SoundService = value; }
        }

        /// <summary>
        /// Accessor for the current client object from the running script.
        /// Returns the client CraftValue, or null if no client is registered.
        /// </summary>
        public static System.Func<CraftValue>? ClientAccessor
        {
            get => _currentContext.Value?.ClientAccessor;
            set { if (_currentContext.Value != null) _currentContext.Value.ClientAccessor = value; }
        }

        /// <summary>
        /// Accessor for the current world object from the running script.
        /// Returns the world CraftValue, or null if no world is registered.
        /// </summary>
        public static System.Func<CraftValue>? WorldAccessor
        {
            get => _currentContext.Value?.WorldAccessor;
            set { if (_currentContext.Value != null) _currentContext.Value.WorldAccessor = value; }
        }

        /// <summary>
        /// Callback invoked via topic_signal to deliver a topic signal to the HTML UI.
        /// Parameters: (topicName, message, properties)
        /// </summary>
        public static System.Action<string, string, Dictionary<string, string>>? TopicCallback
        {
            get => _currentContext.Value?.TopicCallback;
            set { if (_currentContext.Value != null) _currentContext.Value.TopicCallback = value; }
        }

        /// <summary>
        /// Callback invoked by walkrand to schedule a one-step random walk.
        /// Runtimes that can animate movement can override this.
        /// </summary>
        public static Action<CraftValue>? WalkRandAction
        {
            get => _currentContext.Value?.WalkRandAction ?? InternalWalkRandom;
            set { if (_currentContext.Value != null) _currentContext.Value.WalkRandAction = value; }
        }

        /// <summary>
        /// Callback invoked by step to move an object a specified number of tiles
        /// using its current direction. Used by movement commands (walk, step, walkto)
        /// to perform actual grid-based movement.
        /// Runtimes that can animate movement can override this. The default implementation
        /// uses InternalStep which instantly moves the object (for tests and headless contexts).
        /// </summary>
        public static Action<CraftValue, int>? StepAction
        {
            get => _currentContext.Value?.StepAction ?? InternalStep;
            set { if (_currentContext.Value != null) _currentContext.Value.StepAction = value; }
        }

        /// <summary>
        /// Callback invoked by walk with explicit direction, repeat, and delay.
        /// Parameters are the object, direction, repeat (-1 = forever, 0 = once,
        /// N = N times), and pause in seconds between steps.
        /// Runtimes that can animate movement can override this.
        /// </summary>
        public static Action<CraftValue, int, int, double>? WalkCommandAction
        {
            get => _currentContext.Value?.WalkCommandAction;
            set { if (_currentContext.Value != null) _currentContext.Value.WalkCommandAction = value; }
        }

        /// <summary>
        /// Callback invoked by vector walk commands. The runtime can animate movement while
        /// advancing the object's saved two-tile vector path.
        /// </summary>
        public static Action<CraftValue, CraftValue, int>? VectorWalkCommandAction
        {
            get => _currentContext.Value?.VectorWalkCommandAction;
            set { if (_currentContext.Value != null) _currentContext.Value.VectorWalkCommandAction = value; }
        }

        /// <summary>
        /// Callback invoked by walkto/walkto.diagonal to walk an object toward a destination.
        /// Runtimes that can animate movement can override this.
        /// </summary>
        public static Action<CraftValue, CraftValue, bool, int, int, double>? TargetWalkCommandAction
        {
            get => _currentContext.Value?.TargetWalkCommandAction;
            set { if (_currentContext.Value != null) _currentContext.Value.TargetWalkCommandAction = value; }
        }

        public static Action<CraftValue, CraftValue, int, int, double>? AwayWalkCommandAction
        {
            get => _currentContext.Value?.AwayWalkCommandAction;
            set { if (_currentContext.Value != null) _currentContext.Value.AwayWalkCommandAction = value; }
        }

        /// <summary>
        /// Callback invoked by walkrand/walkrand.diagonal with type and delay.
        /// Runtimes that can animate movement can override this.
        /// </summary>
        public static Action<CraftValue, int, double>? RandomWalkCommandAction
        {
            get => _currentContext.Value?.RandomWalkCommandAction;
            set { if (_currentContext.Value != null) _currentContext.Value.RandomWalkCommandAction = value; }
        }
        /// <summary>
        /// Gets the names of all builtin procs.
        /// </summary>
        public static IReadOnlyList<string> GetBuiltinNames()
        {
            return _builtinNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Checks if a name refers to a builtin proc.
        /// </summary>
        public static bool IsBuiltin(string name)
        {
            return _builtinNames.Contains(name);
        }

        /// <summary>
        /// Executes a builtin proc by name with the given arguments.
        /// </summary>
        /// <param name="name">The builtin proc name.</param>
        /// <param name="args">The evaluated argument values.</param>
        /// <returns>The result of the builtin proc.</returns>
        public static CraftValue Execute(string name, List<CraftValue> args)
        {
            return Execute(name, args, null);
        }
    }
}
