namespace BelleFen.Application.Zander
{
	/// <summary>
	/// Marks a serializable subclass that stands in for a parameter type that isn't serializable;
	/// the implementer has a constructor taking the value it stands in for.
	/// </summary>
	public interface ISerializationHelper
	{
	}
}
