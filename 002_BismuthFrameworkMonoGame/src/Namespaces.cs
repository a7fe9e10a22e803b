// Namespaces of the framework that the game imports and that hold nothing it uses.
namespace Bismuth.Framework.Utility { internal static class NamespaceMarker { } }
namespace Bismuth.Framework.CollisionDetection { internal static class NamespaceMarker { } }
namespace Bismuth.Framework.Common { internal static class NamespaceMarker { } }
namespace Bismuth.Framework.Events { internal static class NamespaceMarker { } }
namespace Bismuth.Framework.Loaders { internal static class NamespaceMarker { } }
namespace Bismuth.Framework.Penetration { internal static class NamespaceMarker { } }
namespace Bismuth.Framework.Science { internal static class NamespaceMarker { } }
namespace Bismuth.Framework.Sprites.Components { internal static class NamespaceMarker { } }
namespace Bismuth.Framework.Animations.Timelines { internal static class NamespaceMarker { } }
namespace Bismuth.Framework.Physics.Constraints { internal static class NamespaceMarker { } }
namespace Genetics.Numeric { internal static class NamespaceMarker { } }
namespace Genetics.Model { internal static class NamespaceMarker { } }
