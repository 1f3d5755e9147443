/*
 * Loads the list of open-source licenses from the bundled osslicenses.json asset.
 */
using System;
using System.Threading.Tasks;

using Newtonsoft.Json;

using LannoDor.Core.Models;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public class OSSLicenseService
{
    private readonly IFileSystemServices _fileSystemService;
    private readonly ILogger _logger;

    public OSSLicenseService(IFileSystemServices fileSystemService, ILoggerFactory loggerFactory)
    {
        _fileSystemService = fileSystemService;
        _logger = loggerFactory.GetLogger<OSSLicenseService>();
    }

    /// <summary>
    /// Reads and deserializes the JSON array in one step; any failure, such as a missing asset or
    /// malformed JSON, is logged and yields an empty array, so callers need not handle exceptions.
    /// </summary>
    public async Task<LicenseItemModel[]> GetLicenses()
    {
        try
        {
            var fileString = await _fileSystemService.ReadAllTextFromAsset("osslicenses.json");
            return JsonConvert.DeserializeObject<LicenseItemModel[]>(fileString);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message ?? "");
            return Array.Empty<LicenseItemModel>();
        }
    }
}
