using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage
{
    /// <summary>
    /// Represents a registered remote procedure that can be called from client to server.
    /// 
    /// IMPORTANT PHILOSOPHY: This is an RPC-style system, NOT Lockstep simulation.
    /// 
    /// - In Lockstep: All machines run same simulation code with same random seed, so outcomes are deterministic
    /// - In RPC: Client calls remote procedure, server executes it and broadcasts results
    ///   The server is authoritative - clients do NOT execute procedure logic, they just get the results
    /// 
    /// Example:
    ///   Client calls: `Call "Spawn Cat", x:10, y:20`
    ///   Server executes: creates new Cat object at (10, 20)
    ///   Server broadcasts: Spawn #324 {type: "Cat", x: 10, y: 20}
    ///   All clients receive spawn message and render the new Cat
    /// 
    /// This allows unlimited customization without hardcoding network semantics.
    /// </summary>
    public class RemoteProcedureCall
    {
        /// <summary>Name of the procedure (e.g., "Spawn Cat")</summary>
        public string ProcName { get; set; }

        /// <summary>The C# delegate to execute when this procedure is called (runs on server)</summary>
        public Delegate Handler { get; set; }

        /// <summary>Expected parameter types for validation</summary>
        public Type[] ParameterTypes { get; set; }

        /// <summary>Return type of the procedure</summary>
        public Type ReturnType { get; set; }

        /// <summary>Whether this procedure is async (returns Task)</summary>
        public bool IsAsync { get; set; }

        /// <summary>
        /// The paramTypes array is stored by reference. If no types are passed, params supplies an
        /// empty array.
        /// </summary>
        public RemoteProcedureCall(string procName, Delegate handler, Type returnType, params Type[] paramTypes)
        {
            ProcName = procName;
            Handler = handler;
            ParameterTypes = paramTypes;
            ReturnType = returnType;
            // The constructor always sets false, and only the property setter can change it.
            IsAsync = false;
        }

        public override string ToString()
        {
            // Example: "Spawn Cat" registered with typeof(void) and two doubles prints "Spawn
            // Cat(Double, Double) -> Void".
            var paramStr = string.Join(", ", ParameterTypes.Select(t => t.Name));
            return $"{ProcName}({paramStr}) -> {ReturnType.Name}";
        }
    }

    /// <summary>
    /// Response from server for an RPC call
    /// </summary>
    public class RpcResponse
    {
        /// <summary>
        /// Whether the RPC succeeded
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The return value of the procedure
        /// </summary>
        public object ReturnValue { get; set; }

        /// <summary>
        /// Error message if the RPC failed
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The call ID this response is for
        /// </summary>
        public long CallId { get; set; }

        public RpcResponse(long callId, bool success, object returnValue = null, string errorMessage = null)
        {
            CallId = callId;
            Success = success;
            ReturnValue = returnValue;
            ErrorMessage = errorMessage;
        }

        public override string ToString()
        {
            // The success form omits the error message, and the failure form omits the value.
            if (Success)
                return $"RpcResponse(CallId={CallId}, Success=true, Value={ReturnValue})";
            else
                return $"RpcResponse(CallId={CallId}, Error={ErrorMessage})";
        }
    }

    /// <summary>
    /// Registry for RPC procedures that can be called across the network
    /// 
    /// This is where procedures like "Spawn Cat" and "Play Sound" get registered.
    /// Access is guarded by a lock so it can be used from several threads.
    /// </summary>
    public class ProcedureRegistry
    {
        /// <summary>
        /// Dictionary of registered procedures indexed by proc name
        /// </summary>
        private Dictionary<string, RemoteProcedureCall> _procedures = new();

        /// <summary>
        /// Lock for thread safety
        /// </summary>
        private object _registryLock = new();

        /// <summary>
        /// Register a procedure that can be called remotely (on server)
        /// 
        /// Example:
        ///   registry.Register(
        ///       "Spawn Cat", 
        ///       SpawnCatHandler,           // C# delegate that creates a cat
        ///       typeof(void),              // Returns void (no result value)
        ///       typeof(double), typeof(double)  // Takes x, y parameters
        ///   );
        /// </summary>
        public void Register(string procName, Delegate handler, Type returnType, params Type[] paramTypes)
        {
            lock (_registryLock)
            {
                var rpc = new RemoteProcedureCall(procName, handler, returnType, paramTypes);
                // The indexer replaces an existing entry, so registering the same name again swaps
                // in the new handler instead of throwing as Add would.
                _procedures[procName] = rpc;
            }
        }

        /// <summary>
        /// Get a registered procedure by name
        /// </summary>
        public RemoteProcedureCall GetProcedure(string procName)
        {
            lock (_registryLock)
            {
                // Returns null for an unknown name. Invoke relies on this to report "Procedure not
                // found".
                _procedures.TryGetValue(procName, out var proc);
                return proc;
            }
        }

        /// <summary>
        /// Check if a procedure is registered
        /// </summary>
        public bool HasProcedure(string procName)
        {
            lock (_registryLock)
            {
                return _procedures.ContainsKey(procName);
            }
        }

        /// <summary>
        /// Unregister a procedure (cleanup)
        /// </summary>
        public bool Unregister(string procName)
        {
            lock (_registryLock)
            {
                return _procedures.Remove(procName);
            }
        }

        /// <summary>
        /// Get all registered procedures
        /// </summary>
        public List<RemoteProcedureCall> GetAllProcedures()
        {
            lock (_registryLock)
            {
                // The copy is taken inside the lock, so callers can enumerate it while other
                // threads register or unregister.
                return new List<RemoteProcedureCall>(_procedures.Values);
            }
        }

        /// <summary>
        /// Get count of registered procedures
        /// </summary>
        public int GetProcedureCount()
        {
            lock (_registryLock)
            {
                return _procedures.Count;
            }
        }

        /// <summary>
        /// Clear all procedures (cleanup on exit)
        /// </summary>
        public void Clear()
        {
            lock (_registryLock)
            {
                _procedures.Clear();
            }
        }
    }

    /// <summary>
    /// Server-side RPC invoker - executes procedures and validates arguments
    /// </summary>
    public class ServerRpcInvoker
    {
        /// <summary>
        /// The procedure registry
        /// </summary>
        private ProcedureRegistry _registry;

        /// <summary>
        /// Pending responses indexed by call ID
        /// </summary>
        private Dictionary<long, RpcResponse> _pendingResponses = new();

        /// <summary>
        /// Next available call ID
        /// </summary>
        private long _nextCallId = 1;

        /// <summary>
        /// Lock for call ID generation
        /// </summary>
        private object _callLock = new();

        /// <summary>
        /// Lock for response storage
        /// </summary>
        private object _responseLock = new();

        public ServerRpcInvoker(ProcedureRegistry registry = null)
        {
            // With no registry passed, the invoker gets its own empty one. GetRegistry exposes it
            // so procedures can still be registered.
            _registry = registry ?? new ProcedureRegistry();
        }

        /// <summary>
        /// Get the procedure registry
        /// </summary>
        public ProcedureRegistry GetRegistry()
        {
            return _registry;
        }

        /// <summary>
        /// Execute a procedure and return the response
        /// </summary>
        public RpcResponse Invoke(long callId, string procName, params object[] args)
        {
            // The inner overload sets CallId to a counter value on success or 0 on failure.
            // Overwriting it here makes the response carry the caller's ID whatever the outcome.
            var response = Invoke(procName, args);
            response.CallId = callId;
            return response;
        }

        /// <summary>
        /// Execute a procedure by name and return the response (without call ID)
        /// </summary>
        public RpcResponse Invoke(string procName, params object[] args)
        {
            var proc = _registry.GetProcedure(procName);
            if (proc == null)
            {
                // Every failure response is built with call ID 0. The overload taking a callId
                // replaces it.
                return new RpcResponse(0, false, errorMessage: $"Procedure not found: {procName}");
            }

            // Validate argument count
            if (args.Length != proc.ParameterTypes.Length)
            {
                return new RpcResponse(0, false,
                    errorMessage: $"Argument count mismatch for {procName}: expected {proc.ParameterTypes.Length}, got {args.Length}");
            }

            // Try to invoke
            try
            {
                // DynamicInvoke wraps anything the handler throws in TargetInvocationException,
                // which is unwrapped below. An argument of a type the delegate cannot accept
                // raises ArgumentException instead, which falls through to the general catch.
                object result = proc.Handler.DynamicInvoke(args);
                // The call ID is drawn only after the handler has returned without throwing, so
                // failed calls never use up a counter value. The counter is read under _callLock
                // so concurrent invocations never share an ID, while the handler itself runs
                // outside the lock so a slow handler does not hold up ID generation.
                lock (_callLock)
                {
                    long callId = _nextCallId++;
                    return new RpcResponse(callId, true, result);
                }
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                // Unwrap the inner exception
                return new RpcResponse(0, false,
                    errorMessage: tie.InnerException?.Message ?? tie.Message);
            }
            catch (Exception ex)
            {
                return new RpcResponse(0, false, errorMessage: ex.Message);
            }
        }

        /// <summary>
        /// Store a pending response for later retrieval
        /// </summary>
        public void StoreResponse(long callId, RpcResponse response)
        {
            lock (_responseLock)
            {
                // A second response stored for the same call ID replaces the first.
                _pendingResponses[callId] = response;
            }
        }

        /// <summary>
        /// Retrieve a pending response
        /// </summary>
        public RpcResponse GetResponse(long callId)
        {
            lock (_responseLock)
            {
                _pendingResponses.TryGetValue(callId, out var response);
                return response;
            }
        }

        /// <summary>
        /// Remove a response after it's been delivered
        /// </summary>
        public bool RemoveResponse(long callId)
        {
            lock (_responseLock)
            {
                return _pendingResponses.Remove(callId);
            }
        }

        /// <summary>
        /// Create a NetworkMessage to send the call request to server
        /// </summary>
        public NetworkMessage CreateCallMessage(string procName, int targetObjectId, params object[] args)
        {
            // Unlike the client version, this message has no "callId" entry and sets no MessageId.
            return new NetworkMessage(MessageType.ProcCall)
            {
                Data = new Dictionary<string, object>
                {
                    ["targetObjectId"] = targetObjectId,
                    ["procName"] = procName,
                    ["args"] = args.Select(a => a).ToList()
                }
            };
        }

        /// <summary>
        /// Create a NetworkMessage with the return value
        /// </summary>
        public NetworkMessage CreateReturnMessage(long callId, object returnValue)
        {
            return new NetworkMessage(MessageType.ProcReturn)
            {
                MessageId = (int)callId,
                Data = new Dictionary<string, object>
                {
                    ["callId"] = callId,
                    ["returnValue"] = returnValue
                }
            };
        }

        /// <summary>
        /// Create a NetworkMessage with an error
        /// </summary>
        public NetworkMessage CreateErrorMessage(long callId, string errorMessage)
        {
            return new NetworkMessage(MessageType.ProcError)
            {
                MessageId = (int)callId,
                Data = new Dictionary<string, object>
                {
                    ["callId"] = callId,
                    ["errorMessage"] = errorMessage
                }
            };
        }
    }

    /// <summary>
    /// Client-side RPC invoker - sends requests and waits for responses
    /// </summary>
    public class ClientRpcInvoker
    {
        /// <summary>
        /// Pending responses indexed by call ID
        /// </summary>
        private Dictionary<long, RpcResponse> _pendingResponses = new();

        /// <summary>
        /// Next available call ID
        /// </summary>
        private long _nextCallId = 1;

        /// <summary>
        /// Lock for call ID generation
        /// </summary>
        private object _callLock = new();

        /// <summary>
        /// Lock for response storage
        /// </summary>
        private object _responseLock = new();

        public ClientRpcInvoker()
        {
        }

        /// <summary>
        /// Generate a unique call ID
        /// </summary>
        public long GenerateCallId()
        {
            lock (_callLock)
            {
                // The counter starts at 1 and post-increments, so the first call gets 1. This
                // leaves 0 free for responses that match no request, such as the invalid-type
                // result of ParseResponseMessage.
                return _nextCallId++;
            }
        }

        /// <summary>
        /// Create a NetworkMessage to send the call request to server
        /// </summary>
        public NetworkMessage CreateCallMessage(long callId, string procName, int targetObjectId, params object[] args)
        {
            return new NetworkMessage(MessageType.ProcCall)
            {
                MessageId = (int)callId,
                Data = new Dictionary<string, object>
                {
                    ["callId"] = callId,
                    ["targetObjectId"] = targetObjectId,
                    ["procName"] = procName,
                    ["args"] = args.Select(a => a).ToList()
                }
            };
        }

        /// <summary>
        /// Store a response when it arrives from the server
        /// </summary>
        public void StoreResponse(long callId, RpcResponse response)
        {
            lock (_responseLock)
            {
                _pendingResponses[callId] = response;
            }
        }

        /// <summary>
        /// Get a stored response
        /// </summary>
        public RpcResponse GetResponse(long callId)
        {
            lock (_responseLock)
            {
                _pendingResponses.TryGetValue(callId, out var response);
                return response;
            }
        }

        /// <summary>
        /// Remove a response after it's been delivered
        /// </summary>
        public bool RemoveResponse(long callId)
        {
            lock (_responseLock)
            {
                return _pendingResponses.Remove(callId);
            }
        }

        /// <summary>
        /// Parse a response message from the server
        /// </summary>
        public RpcResponse ParseResponseMessage(NetworkMessage msg)
        {
            if (msg.Type == MessageType.ProcReturn)
            {
                // The "callId" entry wins over MessageId, and MessageId is used only when the key
                // is absent. Convert.ToInt64 accepts a boxed int, long or double, so the ID parses
                // whichever numeric form the transport produced.
                var callId = msg.Data.TryGetValue("callId", out var cidObj) 
                    ? Convert.ToInt64(cidObj) 
                    : msg.MessageId;
                var returnValue = msg.Data.TryGetValue("returnValue", out var rvObj) ? rvObj : null;
                return new RpcResponse(callId, true, returnValue);
            }
            else if (msg.Type == MessageType.ProcError)
            {
                var callId = msg.Data.TryGetValue("callId", out var cidObj)
                    ? Convert.ToInt64(cidObj)
                    : msg.MessageId;
                // A missing key and a null value both map to "Unknown error", so a failed response
                // always carries a non-null message.
                var errorMessage = msg.Data.TryGetValue("errorMessage", out var emObj)
                    ? emObj?.ToString() ?? "Unknown error"
                    : "Unknown error";
                return new RpcResponse(callId, false, errorMessage: errorMessage);
            }

            // Message types other than ProcReturn and ProcError give a failure with call ID 0,
            // which no ID from GenerateCallId can match.
            return new RpcResponse(0, false, errorMessage: "Invalid message type for RPC response");
        }
    }
}
