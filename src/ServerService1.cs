using System.Collections.Concurrent;

namespace codelanguage;

/// <summary>
/// Global singleton service that manages all variables in the program.
/// </summary>
public static class ClientVariablesService
{
    private static readonly ConcurrentDictionary<string, CraftValue> _variables = new();
    public static Action<string>? OutputCallback { get; set; }
    public static Action<string>? LoginCallback { get; set; }
    public static Action<string>? LogoutCallback { get; set; }

    /// <summary>
    /// Sets a variable to a CraftValue.
    /// </summary>
    /// <param name="key">The variable name.</param>
    /// <param name="value">The variable value.</param>
    public static void SetVariable(string key, CraftValue value)
    {
        _variables[key] = value;
    }
    /// <summary>
    /// Gets a variable's value, or null if it doesn't exist.
    /// </summary>
    /// <param name="key">The variable name.</param>
    /// <returns>The CraftValue, or null.</returns>
    public static CraftValue? GetVariable(string key)
    {
        _variables.TryGetValue(key, out var value);
        return value;
    }

    /// <summary>
    /// Deletes a variable if it exists.
    /// </summary>
    /// <param name="key">The variable name to delete.</param>
    public static void DeleteVariable(string key)
    {
        _variables.TryRemove(key, out _);
    }

    /// <summary>
    /// Gets all current variables as a read-only dictionary.
    /// </summary>
    /// <returns>A read-only dictionary of all variables and their values.</returns>
    public static IReadOnlyDictionary<string, CraftValue> GetAllVariables()
    {
        return _variables;
    }

    /// <summary>
    /// Sends output to the client via the registered callback.
    /// </summary>
    /// <param name="message">The message to send.</param>
    public static void SendOutput(string message)
    {
        OutputCallback?.Invoke(message);
    }

    //unikalni login pro uzivatele
    public static void TriggerLogin(string clientKey)
    {
        LoginCallback?.Invoke(clientKey);
    }

    public static void TriggerLogout(string clientKey)
    {
        LogoutCallback?.Invoke(clientKey);
    }

    /// <summary>
    /// Clears all variables.
    /// </summary>
    public static void Reset()
    {
        _variables.Clear();
    }
}

public class ClientService
{
    private readonly ConcurrentDictionary<string, ClientState> _clients = new();

    public ClientState? GetClient(string id)
    {
        return _clients.TryGetValue(id, out var client) ? client : null;
    }

    public ClientState Register(string id)
    {
        var client = new ClientState { Id = id };
        _clients[id] = client;
        return client;
    }

    public void Unregister(string id)
    {
        _clients.TryRemove(id, out _);
    }

    public void SetVar(string clientId, string varName, CraftValue value)
    {
        var client = GetClient(clientId);
        if (client != null)
        {
            client.Vars[varName] = value;
        }
    }

    public CraftValue? GetVar(string clientId, string varName)
    {
        var client = GetClient(clientId);
        return client?.Vars.TryGetValue(varName, out var value) == true ? value : null;
    }

    public void Broadcast(string message)
    {
        foreach (var client in _clients.Values)
        {
            client.OutputQueue.Enqueue(message);
        }
    }
}
