// Stand-in for the backend's layer permissions (the layers, annotations and annotation groups of
// documents are answered in Routes.Documents.cs): a user is sent the layers they own, the public
// ones, and the shared ones whose user list names them; a private layer and its annotations and
// groups reach nobody but its owner.
using System.Text.Json.Nodes;

namespace LannoDor.ApiServer;

public static partial class Routes
{
    /// <summary>Whether the user may see the layer (Layer.Permission: Private 0, Shared 3, by number or name).</summary>
    private static bool LayerVisible(JsonObject layer, SeedUser? user)
    {
        if (user is not null && Store.Matches(layer, "OwnerId", user.Id)) return true;
        return Store.Get(layer, "Permission") switch
        {
            "0" or "Private" => false,
            "3" or "Shared" or "SharedWith" => user is not null
                && (Store.Get(layer, "UserIds") ?? "").Contains(user.Id.ToString(), StringComparison.OrdinalIgnoreCase),
            _ => true,
        };
    }
}
