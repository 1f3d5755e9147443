/*
 * Holds one agent chat discussion per project id; Set replaces the stored one and Reset drops them
 * all.
 */
using System;
using System.Collections.Generic;
using LannoDor.Core.ViewModels.Agent;

namespace LannoDor.Core.ViewModelsContext;

public class AgentChatState
{
    private readonly Dictionary<Guid, ChatDiscussionViewModel> _discussions = [];

    /// <summary>
    /// Returns null when no discussion was stored for the project.
    /// </summary>
    public ChatDiscussionViewModel? Get(Guid projectId)
    {
        if (_discussions.TryGetValue(projectId, out var value))
            return value;

        return null;
    }

    public void Set(Guid projectId, ChatDiscussionViewModel discussion)
    {
        _discussions[projectId] = discussion;
    }

    public void Reset()
    {
        _discussions.Clear();
    }
}
