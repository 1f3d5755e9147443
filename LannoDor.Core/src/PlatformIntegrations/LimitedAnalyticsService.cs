/*
 * Analytics service whose session and custom-event hooks do nothing. The base class still
 * subscribes to the account and project streams once Initialize is called.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    public class LimitedAnalyticsService : BaseAnalyticsService
    {
        public LimitedAnalyticsService(
            IAccountService accountService,
            IProjectBrowseService projectBrowseService,
            IProjectService projectService,
            IOrganizationService organizationService,
            IConnectivityService connectivityService,
            IAnalyticsServiceClient analyticsServiceClient,
            ILoggerFactory loggerFactory) :
                base(
                    accountService,
                    projectBrowseService,
                    projectService,
                    organizationService,
                    connectivityService,
                    analyticsServiceClient,
                    loggerFactory)
        {
        }

        /// <summary>
        /// All three overrides return completed tasks, so the base handlers go on at once. The base
        /// class's open-project event still goes to the analytics client when the device is
        /// connected and the project has an organization.
        /// </summary>
        public override Task StartSession(Account user, Organization? organization = null) => Task.CompletedTask;

        public override Task EndSession() => Task.CompletedTask;

        public override Task TrackEvent(string name, Dictionary<string, object>? data = null) => Task.CompletedTask;
    }
}
