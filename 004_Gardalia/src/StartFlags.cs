/// <summary>
/// Start flags; True is 0, False is 1 and Restart is 2.
/// </summary>
public enum StartFlags : int
{
    True = 0,
    False,
    Restart
}
