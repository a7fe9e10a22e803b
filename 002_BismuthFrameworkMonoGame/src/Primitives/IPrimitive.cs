namespace Bismuth.Framework.Primitives
{
	public interface IPrimitive
	{
		void Draw(PrimitiveBatch primitiveBatch);
	}
}
