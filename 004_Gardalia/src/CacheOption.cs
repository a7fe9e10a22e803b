/// <summary>
/// Where cached content is kept; StoreOnline is zero, the default value.
/// </summary>
public enum CacheOption : short
{
    StoreOnline,
    StoreLocal,
    StoreSmallLocal,
}
