/*
 * Links analytics sessions to app state. Subclasses supply StartSession, EndSession and
 * TrackEvent. Initialize subscribes to the account stream and the project-context stream, and
 * their handlers call those hooks. An account change starts a session for the new user, or ends
 * the session when the account becomes null. Each newly browsed project looks up its organization
 * and reports an open-project event. The session is restarted with that organization whenever it
 * differs from the previous one. Nothing is tracked until Initialize runs.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Logging;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    public abstract class BaseAnalyticsService : IAnalyticsService
    {
        private readonly ILogger _logger;
        private readonly IAccountService _accountService;
        private readonly IProjectBrowseService _projectBrowseService;
        private readonly IProjectService _projectService;
        private readonly IOrganizationService _organizationService;
        private readonly IConnectivityService _connectivityService;
        private readonly IAnalyticsServiceClient _analyticsServiceClient;

        public abstract Task StartSession(Account user, Organization? organization = null);
        public abstract Task EndSession();
        public abstract Task TrackEvent(string name, Dictionary<string, object>? data = null);

        public BaseAnalyticsService(
            IAccountService accountService,
            IProjectBrowseService projectBrowseService,
            IProjectService projectService,
            IOrganizationService organizationService,
            IConnectivityService connectivityService,
            IAnalyticsServiceClient analyticsServiceClient,
            ILoggerFactory loggerFactory)
        {
            _accountService = accountService;
            _projectBrowseService = projectBrowseService;
            _projectService = projectService;
            _organizationService = organizationService;
            _connectivityService = connectivityService;
            _analyticsServiceClient = analyticsServiceClient;

            _logger = loggerFactory.GetLogger<BaseAnalyticsService>();
        }

        /// <summary>
        /// Returns a completed task at once; the subscriptions keep working afterwards as the
        /// streams emit.
        /// </summary>
        public virtual Task Initialize()
        {
            // Consecutive equal accounts are dropped. SelectMany runs HandleSessionChanged for
            // each remaining account without waiting for earlier runs to finish. An error is
            // logged and ends this subscription.
            _accountService.GetAndObserveAccountChanged()
                .DistinctUntilChanged()
                .SelectMany(HandleSessionChanged)
                .Subscribe(
                    _ => { },
                    ex => ex.LogException(),
                    () => _logger.Warn("Stopped tracking active Account"));

            // Only a change of ProjectId passes. Contexts of type None are skipped until the first
            // other type arrives; later None contexts pass. Only a change of organization id
            // reaches HandleOrganizationChanged.
            _projectBrowseService.GetAndObserveContextLoaded()
                .DistinctUntilChanged(c => c.ProjectId)
                .SkipWhile<Context>(c => c.ContextType == ContextType.None)
                .SelectMany(async c =>
                {
                    // When the project lookup returns null, the organization id is null too.
                    var organizationId = await GetOrganizationId(c);

                    // Not awaited, so the id moves on while the event may still be sending.
                    HandleProjectBrowsed(organizationId, c.ProjectId).FireAndForget();

                    return organizationId;
                })
                .Trim()
                .Select(id => id.Value)
                .DistinctUntilChanged()
                .SelectMany(HandleOrganizationChanged)
                .Subscribe(
                    _ => { },
                    ex => ex.LogException(),
                    () => _logger.Warn("Stopped tracking active Session"));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns Unit so the method fits as a SelectMany selector. A null account ends the
        /// session; any other account starts one without an organization.
        /// </summary>
        private async Task<System.Reactive.Unit> HandleSessionChanged(Account? user)
        {
            if (user == null)
            {
                await EndSession();
                _logger.Info("End analytics session.");
            }
            else
            {
                await StartSession(user);
                _logger.Info($"Start analytics session for user ({user.Id}).");
            }

            return System.Reactive.Unit.Default;
        }

        private async Task<Guid?> GetOrganizationId(Context context)
        {
            var project = await _projectService.GetSimpleProject(context.ProjectId);
            return project?.OrganizationId;
        }

        /// <summary>
        /// Browsing projects in organization A and then B calls this twice. Two projects in A call
        /// it once.
        /// </summary>
        private async Task<System.Reactive.Unit> HandleOrganizationChanged(Guid organizationId)
        {
            var organization = await _organizationService.GetOrganization(organizationId);

            await StartSession(_accountService.Account, organization);

            return System.Reactive.Unit.Default;
        }

        /// <summary>
        /// Sends nothing when there is no organization or the device is offline.
        /// </summary>
        private async Task HandleProjectBrowsed(Guid? organizationId, Guid projectId)
        {
            if (!organizationId.HasValue || !_connectivityService.IsConnected)
            {
                return;
            }

            var parameters = new Dictionary<string, string> {
                { "projectId", projectId.ToString() }
            };

            await _analyticsServiceClient.TrackEvent(organizationId.Value, AnalyticsTrackEvent.OpenProject, parameters);
        }
    }
}
