namespace codelanguage
{
    /// <summary>
    /// Wire type of a <see cref="NetworkMessage"/> (one byte in the frame header).
    /// Names that the server and the client use for the same message share one value.
    /// </summary>
    public enum MessageType : byte
    {
        Login = 1,
        LoginRequest = Login,
        LoginResponse = 2,
        LogoutResponse = 3,
        ConnectResponse = 4,
        Heartbeat = 5,
        Movement = 6,
        Chat = 7,
        ObjectMove = 8,
        ObjectSpawned = 9,
        OBJECT_SPAWN = ObjectSpawned,
        ObjectUpdated = 10,
        OBJECT_UPDATE = ObjectUpdated,
        ObjectDespawned = 11,
        OBJECT_DESPAWN = ObjectDespawned,
        VariableChanged = 12,
        ProcCall = 13,
        ProcReturn = 14,
        RpcResponse = ProcReturn,
        ProcError = 15,
        Response = ProcError,
        ResourceBundleStart = 16,
        ResourceBundlePush = ResourceBundleStart,
        ResourceBundleChunk = 17,
        ResourceBundleEnd = 18
    }
}
