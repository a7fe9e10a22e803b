/// <summary>
/// Desktop client platform numbered from 1, so zero names no platform.
/// </summary>
public enum ClientType : short
{
    WindowsDesktop = 1,
    MacDesktop
}
