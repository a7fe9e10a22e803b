namespace Gardalia.Interfaces
{
	/// <summary>
	/// The dialog listing a file's comments.
	/// </summary>
	public interface IViewCommentsDialog : IDialog
	{
	}
}
