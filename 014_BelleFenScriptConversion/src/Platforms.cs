namespace BelleFen.ScriptConversion
{
    /// <summary>
    /// Platforms enumeration
    /// </summary>
    public enum Platforms
    {
        /// <summary>
        /// Generic, system independent
        /// </summary>
        Generic = 0,

        /// <summary>
        /// WinNT platform
        /// </summary>
        WinNT = 2,

        /// <summary>
        /// MAC OSX
        /// </summary>
        MacOSX = 6,

        /// <summary>
        /// Unix
        /// </summary>
        Unix = 4,
    }
}
