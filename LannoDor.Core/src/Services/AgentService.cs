/*
 * Builds a JSON session context from the signed-in account and a project summary, passes chat
 * prompts to the agent client as a stream of events, and records message feedback as an analytics
 * event under the project's organization. The session builder and the feedback tracker both fetch
 * the project through the project service. Both catch their own failures and log a warning instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Interfaces;
using LannoDor.Logging;

namespace LannoDor.Core.Services
{
	public class AgentService : IAgentService
	{
		private readonly IAgentServiceClient _agentServiceClient;
		private readonly IAnalyticsServiceClient _analyticsServiceClient;
		private readonly IConnectivityService _connectivityService;
		private readonly IProjectService _projectService;
		private readonly IAccountService _accountService;
		private readonly ILogger _logger;

		public AgentService(
			IAgentServiceClient agentServiceClient,
			IAnalyticsServiceClient analyticsServiceClient,
			IConnectivityService connectivityService,
			IProjectService projectService,
			IAccountService accountService,
			ILoggerFactory loggerFactory)
		{
			_agentServiceClient = agentServiceClient;
			_analyticsServiceClient = analyticsServiceClient;
			_connectivityService = connectivityService;
			_projectService = projectService;
			_accountService = accountService;
			_logger = loggerFactory.GetLogger<AgentService>();
		}

		/// <summary>
		/// Missing account or project fields become empty strings, but the project Id falls back to
		/// the requested id, so an unknown project yields an Id equal to projectId.ToString() and
		/// an empty Name.
		/// </summary>
		public async Task<string> BuildSessionData(Guid projectId)
		{
			try
			{
				var account = _accountService.Account;
				if (account == null) _logger?.Warn("BuildSessionData: account is null, session data will be incomplete");
				var project = await _projectService.GetSimpleProject(projectId);
				if (project == null) _logger?.Warn($"BuildSessionData: project is null for projectId {projectId}");

				var sessionContext = new ChatSessionContext
				{
					User = new ChatSessionUser
					{
						Id = account != null ? account.Id.ToString() : string.Empty,
						Name = account != null ? account.FullName : string.Empty
					},
					Project = new ChatSessionProject
					{
						Id = project != null ? project.Id.ToString() : projectId.ToString(),
						Name = project != null ? project.Name : string.Empty,
						Notes = string.Empty
					}
				};

				return JsonConvert.SerializeObject(sessionContext);
			}
			catch (Exception ex)
			{
				_logger?.Warn($"Failed to build session data: {ex.Message}");
				// Any failure, including one from the project lookup, returns an empty JSON
				// object, so callers get parseable JSON instead of an exception.
				return "{}";
			}
		}

		public IObservable<ChatStreamEvent> SendMessage(
			string prompt,
			string messageId,
			string sessionDataJson,
			string threadId,
			string? storageId,
			CancellationToken cancellationToken)
		{
			// No buffering or error handling is added here; the client's observable is returned as
			// is.
			return _agentServiceClient.SendMessage(
				prompt,
				messageId,
				sessionDataJson,
				threadId,
				storageId,
				cancellationToken);
		}

		public async Task TrackFeedback(Guid projectId, Guid messageId, bool isPositive)
		{
			try
			{
				// Feedback is dropped without a log when offline or when the project has no
				// organization, because the event is grouped by OrganizationId.
				if (!_connectivityService.IsConnected) return;
				var project = await _projectService.GetSimpleProject(projectId);
				if (project?.OrganizationId == null) return;
				var data = new Dictionary<string, string>
				{
					{ "messageId", messageId.ToString() },
					{ "isPositive", isPositive.ToString() }
				};
				// isPositive is sent as "True" or "False", the output of bool.ToString().
				await _analyticsServiceClient.TrackEvent(
					analyticsGroupId: project.OrganizationId.Value,
					eventName: AnalyticsTrackEvent.AgentMessageFeedback,
					data: data);
			}
			catch (Exception ex)
			{
				// Tracking errors are logged and not rethrown, so a failed report never reaches
				// the caller.
				_logger?.Warn($"Failed to track agent feedback: {ex.Message}");
			}
		}
	}
}
