/*
 * Analytics contract covering initialization, session start and end, and event tracking;
 * organization and event data default to null, so callers may omit them.
 */
using LannoDor.Client.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IAnalyticsService
    {

        Task Initialize();
        Task StartSession(Account user, Organization organization = null);
        Task EndSession();
        Task TrackEvent(string name, Dictionary<string, object> data = null);

    }
}
