// Stand-ins for MonoMac namespaces that the code only imports (no member of them is called).
namespace MonoMac.ObjCRuntime
{
	public class Selector
	{
	}
}

namespace MonoMac.CoreGraphics
{
	public class CGColor
	{
	}
}

namespace MonoMac.CoreAnimation
{
	public class CALayer
	{
	}
}

namespace MonoMac.CoreImage
{
	public class CIImage
	{
	}
}

namespace MonoMac.CoreVideo
{
	public class CVDisplayLink
	{
	}
}
