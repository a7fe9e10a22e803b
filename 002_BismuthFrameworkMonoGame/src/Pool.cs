using System.Collections.Generic;

namespace Bismuth.Framework
{
	/// <summary>
	/// Keeps released objects to hand them out again instead of allocating new ones.
	/// </summary>
	public class Pool<T> where T : new()
	{
		private readonly Stack<T> _free = new Stack<T>();

		public T Get()
		{
			return this._free.Count > 0 ? this._free.Pop() : new T();
		}

		public void Release(T item)
		{
			this._free.Push(item);
		}
	}
}
