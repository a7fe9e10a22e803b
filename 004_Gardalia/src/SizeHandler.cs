/// <summary>
/// Two size categories, Large as 0 and Small as 1.
/// </summary>
public enum SizeHandler : int
{
    Large,
    Small
}
