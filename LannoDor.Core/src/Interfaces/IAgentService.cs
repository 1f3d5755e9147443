/*
 * Builds session data for a project, sends prompts to an agent, and records thumbs-up or
 * thumbs-down feedback on its replies.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Interfaces
{
	public interface IAgentService
	{
		Task<string> BuildSessionData(Guid projectId);

		/// <summary>
		/// Returns a stream of chat events; threadId and storageId may be null.
		/// </summary>
		IObservable<ChatStreamEvent> SendMessage(
			string prompt, string messageId, string sessionDataJson,
			string? threadId, string? storageId, CancellationToken cancellationToken);

		Task TrackFeedback(Guid projectId, Guid messageId, bool isPositive);
	}
}
