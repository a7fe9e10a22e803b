/// <summary>
/// Viewer kinds with a single member valued 1, so zero names none.
/// </summary>
public enum ViewerType : short
{
    Scribd = 1
}
