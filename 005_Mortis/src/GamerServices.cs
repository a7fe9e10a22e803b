// XNA's GamerServices namespace, which MonoGame lacks; two files import it and use nothing from it.
namespace Microsoft.Xna.Framework.GamerServices { }
