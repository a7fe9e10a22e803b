/// <summary>
/// Outcome of identifying this client; Success is zero, the default value.
/// </summary>
public enum ClientIdentResult : int
{
    Success,
    Failed,
    TooManyClients
}
