/*
 * Comment dialog: FileName can only be set, while Comment can also be read back.
 */
namespace Gardalia.Interfaces
{
	public interface IAddCommentDialog : IDialog
	{
		string FileName
		{
			set;
		}

		string Comment
		{
			get;
			set;
		}
	}
}
