/*
 * Three boolean account settings: navigation visibility and layer public-state defaults.
 */
namespace LannoDor.Client.Entities.Requests;

public record UpdateAccountSettingsRequest( bool DocumentNavigationVisible, bool DefaultLayerIsPublic, bool NewLayersArePublic );
