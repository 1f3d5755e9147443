/*
 * The actions offered in a photo menu: edit, download, delete.
 */
namespace LannoDor.Core.Enums
{
	public enum PhotoMenuAction
	{
		Edit,
		Download,
		Delete
	}
}
