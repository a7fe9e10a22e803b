/// <summary>
/// Scope a configuration value belongs to, from Global (0) to User (4).
/// </summary>
public enum ConfigurationValueType : short
{
    Global,
    GlobalNetwork,
    Local,
    LocalNetwork,
    User
}
