using Microsoft.Xna.Framework;

namespace Bismuth.Framework.Primitives
{
	public enum BorderAlignment
	{
		Center,
		Inside,
		Outside
	}

	public class PrimitiveBrush
	{
		public BorderAlignment BorderAlignment { get; set; }
		public float BorderThickness { get; set; }
		public Color FillColor { get; set; }
		public Color BorderColor { get; set; }
	}
}
