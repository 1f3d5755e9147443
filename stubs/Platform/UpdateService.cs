// Stands for the platform's IUpdateService (on the core's BaseUpdateService): the desktop stand-in
// has no store to update from.
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class UpdateService : BaseUpdateService
{
    public override bool SupportUpdate => false;

    public override bool SupportInAppUpdateCheck => false;
}
