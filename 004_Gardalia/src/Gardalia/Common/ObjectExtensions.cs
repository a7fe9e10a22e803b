using System;

namespace Gardalia.Common
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Throws an ArgumentNullException if this method is null, otherwise does nothing
        /// </summary>
        /// <param name="data"></param>
        /// <param name="name"></param>
        public static void ThrowIfNull<T>(this T data, string name) where T : class 
        {
            if (data == null)
                throw new ArgumentNullException(name);
        }

        /// <summary>
        /// Throws an ArgumentNullException if this method is null, otherwise does nothing
        /// </summary>
        /// <param name="data"></param>
        /// <param name="name"></param>
        public static void ThrowIfNull<T>(this T data) where T : class
        {
            if (data == null)
                throw new ArgumentNullException();
        }
    }
}
