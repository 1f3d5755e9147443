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

    /// <summary>
    /// A container SAS (token with its leading '?', as the clients append it to blob URLs); the
    /// container is made when missing, and then filled with what <paramref name="fill"/> puts there.
    /// </summary>
    public async Task<(string Token, DateTimeOffset Expires)> ContainerSas(string container, bool write, Func<BlobContainerClient, Task>? fill = null)
    {
        var service = new BlobServiceClient(StorageUri, _credential);
        try
        {
            var client = service.GetBlobContainerClient(container);
            if (await client.CreateIfNotExistsAsync() is not null && fill is not null)
            {
                await fill(client);
            }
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

    // A 1x1 PNG: the page thumbnail that the backend renders for each page of a document.
    private static readonly BinaryData Thumbnail = BinaryData.FromBytes(Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg=="));

    /// <summary>
    /// What users uploaded and the backend's document processing left in the project's storage: each
    /// document's original file (a plain stand-in holding its file name), a thumbnail per page and,
    /// for a document the seed has extracted text of (collection "sheet-texts", by document id), its
    /// words as gzipped JSON; a processed drawing's offline archive of these; and the image of each
    /// seeded photo (collection "photo-annotations").
    /// </summary>
    public static Func<BlobContainerClient, Task> ProcessedDocuments(Guid projectId, Store store) => async container =>
    {
        foreach (var annotation in store.List("photo-annotations", a => Store.Matches(a, "ProjectId", projectId)))
        {
            foreach (var photo in System.Text.Json.Nodes.JsonNode.Parse(Store.Get(annotation, "Data") ?? "[]")!.AsArray())
            {
                await container.GetBlobClient($"resources/photos/{photo!["Id"]}{photo["Extension"]}").UploadAsync(Thumbnail, overwrite: true);
            }
        }
        foreach (var document in store.List("documents", d => Store.Matches(d, "ProjectId", projectId)))
        {
            var id = Store.Get(document, "Id");
            await container.GetBlobClient($"{id}/original{Store.Get(document, "FileExtension")}")
                .UploadAsync(BinaryData.FromString(Store.Get(document, "OriginalFileName") ?? id!), overwrite: true);
            var processed = new Dictionary<string, BinaryData>();
            for (var page = 1; page <= (int.TryParse(Store.Get(document, "PageCount"), out var pages) ? pages : 1); page++)
            {
                processed[$"page_{page:000}_thumbnail.png"] = Thumbnail;
            }
            // The list's thumbnail of the first page, at the size the app asks for.
            processed["page_001_thumbnail_3.png"] = Thumbnail;
            if (store.Find("sheet-texts", id!) is { } text)
            {
                processed[$"{id}_sheettext.bin"] = Gzipped(text["Words"]!);
            }
            // The links that the processing found on a sheet (collection "hyperlinks", by document id).
            if (store.Find("hyperlinks", id!) is { } links)
            {
                processed[$"{id}_hyperlinks.bin"] = Gzipped(links["Links"]!);
            }
            foreach (var (name, data) in processed)
            {
                await container.GetBlobClient($"{id}/{name}").UploadAsync(data, overwrite: true);
            }
            // A processed drawing (one with tiles) also gets the archive that the app downloads to
            // take it offline, "{id}_{scale}.zip", holding the same files; the desktop device info
            // asks for scale "1".
            if (long.TryParse(Store.Get(document, "TilesSize"), out var tiles) && tiles > 0)
            {
                using var zipped = new MemoryStream();
                using (var zip = new System.IO.Compression.ZipArchive(zipped, System.IO.Compression.ZipArchiveMode.Create, true))
                {
                    foreach (var (name, data) in processed)
                    {
                        await using var entry = zip.CreateEntry(name).Open();
                        await entry.WriteAsync(data.ToMemory());
                    }
                }
                await container.GetBlobClient($"{id}/{id}_1.zip").UploadAsync(BinaryData.FromBytes(zipped.ToArray()), overwrite: true);
            }
        }
    };

    // JSON as the processing stores it in a .bin file: gzipped.
    private static BinaryData Gzipped(System.Text.Json.Nodes.JsonNode json)
    {
        using var gzipped = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(gzipped, System.IO.Compression.CompressionLevel.Fastest, true))
        {
            gzip.Write(System.Text.Encoding.UTF8.GetBytes(json.ToJsonString()));
        }
        return BinaryData.FromBytes(gzipped.ToArray());
    }

    /// <summary>A blob's URL with a SAS (read, or write too), for transfers that go by URL.</summary>
    public async Task<string> BlobUrl(string container, string path, bool write = false)
    {
        var (token, _) = await ContainerSas(container, write);
        return $"{StorageUri}{container}/{path}{token}";
    }
}
