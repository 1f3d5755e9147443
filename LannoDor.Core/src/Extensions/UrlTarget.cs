/*
 * Names where a URL points: blob storage, a local drive or an archive.
 */
namespace LannoDor.Core.Extensions
{
	public enum UrlTarget
	{
		Blob,
		LocalDrive,
		Archive
	}
}
