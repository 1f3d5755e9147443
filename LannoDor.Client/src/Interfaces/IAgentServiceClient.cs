/*
 * Declares one operation that sends a chat prompt and returns the reply as an observable stream of
 * chat events.
 */
using System;
using System.Threading;
using LannoDor.Client.Entities;

namespace LannoDor.Client.Interfaces
{
    public interface IAgentServiceClient
    {
        IObservable<ChatStreamEvent> SendMessage(
            string prompt,
            string messageId,
            string sessionDataJson,
            string threadId,
            string storageId,
            CancellationToken cancellationToken);
    }
}
