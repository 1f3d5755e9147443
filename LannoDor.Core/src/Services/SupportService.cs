/*
 * Uploads a copy of the signed-in user's local database to a support location. An
 * email-confirmation token is first exchanged for an upload path. The database is then copied to a
 * .bak file beside it, and the copy is uploaded. The copy is deleted whether or not the upload
 * succeeds.
 */
using LannoDor.Client;
using LannoDor.Core.Interfaces;
using LannoDor.Database;

namespace LannoDor.Core.Services;

public class SupportService : ISupportService
{
    private readonly SupportServiceClient _supportClientService;
    private readonly AzureBlobStorage _azureBlobStorage;
    private readonly AccountService _accountService;
    private readonly IDatabaseService _databaseService;

    public SupportService(SupportServiceClient supportClientService, AzureBlobStorage azureBlobStorage, AccountService accountService, IDatabaseService databaseService)
    {
        _supportClientService = supportClientService;
        _azureBlobStorage = azureBlobStorage;
        _accountService = accountService;
        _databaseService = databaseService;
    }

    /// <param name="token">Token returned from email confirmation</param>
    /// <exception cref="System.Exception">Throws exception when the api response returns an error when obtaining access token</exception>
    public async System.Threading.Tasks.Task UploadUserDataBase(string token)
    {
        var response = await _supportClientService.GetSupportUploadUrl(token);

        if (!response.IsSuccessful)
        {
            // When the token exchange fails, this throws with the API's error message before any
            // file is touched.
            throw new System.Exception(response.ErrorMessage);
        }

        var uploadStoragePath = response.Payload;

        var userDbPath = _databaseService.GetUserDbStoragePath(_accountService.Account);

        // For example, "/data/user.db" becomes "/data/user.db.bak".
        var copyPath = userDbPath + ".bak";

        try
        {
            // Passing overwrite true replaces a leftover .bak file. The upload reads the copy, not
            // the live database file.
            System.IO.File.Copy(userDbPath, copyPath, true);
            
            await _azureBlobStorage.Upload(uploadStoragePath, copyPath);
        }
        finally
        {
            // The finally block runs even when the copy or the upload throws. The Exists check
            // covers a failed Copy that never created the file.
            if (System.IO.File.Exists(copyPath))
            {
                System.IO.File.Delete(copyPath);
            }
        }
    }
}
