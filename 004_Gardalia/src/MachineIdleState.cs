/// <summary>
/// Two machine activity states, Busy as 0 and Idle as 1.
/// </summary>
public enum MachineIdleState : int
{
    Busy = 0,
    Idle = 1
}
