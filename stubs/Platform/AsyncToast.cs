// Stands for the platform's IAsyncToast: records each toast it is asked to show.
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class AsyncToast : IAsyncToast
{
    public List<(string Message, string Icon, double Duration)> Shown { get; } = new();

    public Task Show(string message, string icon, double duration = 3.0)
    {
        lock (Shown) Shown.Add((message, icon, duration));
        return Task.CompletedTask;
    }
}
