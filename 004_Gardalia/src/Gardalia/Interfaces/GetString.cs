/*
 * Generic delegate mapping one string argument to a string result.
 */
namespace Gardalia.Interfaces
{
	public delegate string GetString<T>(string arg);
}
