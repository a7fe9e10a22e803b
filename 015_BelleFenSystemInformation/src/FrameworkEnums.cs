using System.ComponentModel;

namespace BelleFen.SystemInformation {
    /// <summary>The maker of a framework installation.</summary>
    public enum FrameworkID {
        [Description("Unknown")]
        Unknown,
        [Description("Microsoft .NET Framework")]
        Microsoft,
        [Description("Mono")]
        Mono
    }

    /// <summary>The kind of a framework installation.</summary>
    public enum FrameworkType {
        [Description("")]
        Normal,
        [Description("Client Profile")]
        Client,
        [Description("Full Profile")]
        Full
    }

    /// <summary>The runtime versions, in ascending order.</summary>
    public enum FrameworkRuntime {
        Net_1_0,
        Net_1_1,
        Net_2_0,
        Net_4_0,
        Net_4_5
    }
}
