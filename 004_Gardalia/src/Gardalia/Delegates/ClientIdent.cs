using Gardalia.Objects;

namespace Gardalia.Delegates
{
	//Called when we need to recache the clientident.
	public delegate bool TryGetIdentDelegate(string cachepath, out string ident );
}
