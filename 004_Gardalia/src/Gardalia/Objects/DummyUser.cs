/*
 * Supplies static Use overloads that either accept a value and do nothing, or take it by reference
 * and reset it to null, zero or false.
 */
namespace Gardalia.Objects
{
    public class DummyUser
    {
        public DummyUser()
        {
        }

        public static void Use(object anObject)
        {
        }

        public static void Use(ref object anObject)
        {
            anObject = null;
        }

        public static void Use(ref int anInt)
        {
            anInt = 0;
        }

        public static void Use(ref bool aBool)
        {
            aBool = false;
        }
    }
}
