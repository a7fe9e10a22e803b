namespace BelleFen
{
	/// <summary>
	/// Members the .NET Framework had and .NET no longer has.
	/// </summary>
	public static class ModuleBuilderExtensions
	{
		/// <summary>
		/// Dynamic modules can't be saved on .NET, so every one is transient.
		/// </summary>
		public static bool IsTransient( this System.Reflection.Emit.ModuleBuilder moduleBuilder )
		{
			return true;
		}
	}
}
