using Newtonsoft.Json;

namespace LannoDor.Core.Models.Agent
{
    /// <summary>
    /// Identifies who produced a chat message in the embedded agent conversation.
    /// </summary>
    public enum ChatSender
    {
        /// <summary>
        /// The message was authored by the human user.
        /// </summary>
        User,

        /// <summary>
        /// The message was authored by the LLM-powered agent.
        /// </summary>
        Agent,
    }
}
