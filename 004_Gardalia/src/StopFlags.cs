/// <summary>
/// Stop scope: the application, a session, or one of five restart variants.
/// </summary>
public enum StopFlags : int
{
    Application = 0,
    Session = 1,
    RestartSession = 2,
    RestartIntegrity = 3,
    RestartWelcome = 4,
    RestartSettings = 5,
    RestartUpdate = 6
}
