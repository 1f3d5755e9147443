/*
 * The actions that can be taken on a linked document.
 */
namespace LannoDor.Core.Enums.Documents
{
	public enum LinkedDocumentAction
	{
		Edit,
		Share,
		Open,
		Delete,
		MoreInfo,
		Update,
		Download,
	}
}
