/*
 * Events of a streamed chat reply: an abstract base that only subclasses can construct, and two
 * subclasses holding either a text delta or session header values.
 */
namespace LannoDor.Client.Entities
{
    public abstract class ChatStreamEvent
    {
        protected ChatStreamEvent()
        {
        }
    }

    public class ChatDeltaEvent : ChatStreamEvent
    {
        public string Delta { get; }

        public ChatDeltaEvent(string delta)
        {
            Delta = delta;
        }
    }

    public class ChatSessionHeadersEvent : ChatStreamEvent
    {
        public string? ThreadId { get; }
        /// <summary>
        /// Non-nullable, unlike ThreadId, so callers are expected to supply a storage id.
        /// </summary>
        public string StorageId { get; }

        public ChatSessionHeadersEvent(string? threadId, string storageId)
        {
            ThreadId = threadId;
            StorageId = storageId;
        }
    }
}
