/*
 * Uploads the user database for support, using a token supplied by the caller.
 */
namespace LannoDor.Core.Interfaces;

public interface ISupportService
{
	Task UploadUserDataBase(string token);
}
