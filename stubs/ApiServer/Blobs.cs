// Stand-in for the backend's storage accounts: the shared access signatures it hands out point at
// azurite (the blob emulator, on 127.0.0.1) with the emulator's well-known development account,
// one container per project ("content-{projectId}") and per user ("user-{userId}").
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;

namespace LannoDor.ApiServer;

public class Blobs
{
    private const string AccountName = "devstoreaccount1";
    // The emulator's published development key (the same in every azurite install).
    private const string AccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    private readonly StorageSharedKeyCredential _credential = new(AccountName, AccountKey);

    /// <summary>The account endpoint, ending with '/', as the clients put container names after it.</summary>
    public Uri StorageUri { get; }

    public Blobs(string endpoint)
    {
        StorageUri = new Uri(endpoint.TrimEnd('/') + "/");
    }

    public static string ProjectContainer(Guid projectId) => $"content-{projectId}";
    public static string UserContainer(Guid userId) => $"user-{userId}";

    /// <summary>A container SAS, as the query it is (starting with '?'), which the clients put right after a blob's path; the container is made when missing.</summary>
    public async Task<(string Token, DateTimeOffset Expires)> ContainerSas(string container, bool write)
    {
        var service = new BlobServiceClient(StorageUri, _credential);
        try
        {
            await service.GetBlobContainerClient(container).CreateIfNotExistsAsync();
        }
        catch (Exception e) when (e is Azure.RequestFailedException or HttpRequestException or AggregateException)
        {
            // azurite not running: the token is still valid once it is.
        }
        var expires = DateTimeOffset.UtcNow.AddHours(8);
        var builder = new BlobSasBuilder
        {
            BlobContainerName = container,
            Resource = "c",
            StartsOn = DateTimeOffset.UtcNow.AddMinutes(-5),
            ExpiresOn = expires,
        };
        builder.SetPermissions(write
            ? BlobContainerSasPermissions.Read | BlobContainerSasPermissions.Write | BlobContainerSasPermissions.Create | BlobContainerSasPermissions.List
            : BlobContainerSasPermissions.Read | BlobContainerSasPermissions.List);
        return ("?" + builder.ToSasQueryParameters(_credential), expires);
    }

    /// <summary>A blob's URL with a SAS (read, or write too), for transfers that go by URL.</summary>
    public async Task<string> BlobUrl(string container, string path, bool write = false)
    {
        var (token, _) = await ContainerSas(container, write);
        return $"{StorageUri}{container}/{path}{token}";
    }
}
