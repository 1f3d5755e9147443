// Stands for the platform's ILoadingOverlay: records what it shows and whether it is showing.
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class LoadingOverlay : ILoadingOverlay
{
    private int _showing;

    public List<string> Texts { get; } = new();

    public bool IsShowing => Volatile.Read(ref _showing) > 0;

    public IDisposable Show(bool showStatusBar, bool showOverlay, string text = "", bool showStatus = false)
    {
        Interlocked.Increment(ref _showing);
        lock (Texts) Texts.Add(text);
        return new Hide(this);
    }

    public void UpdateText(string text)
    {
        lock (Texts) Texts.Add(text);
    }

    private sealed class Hide(LoadingOverlay overlay) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Interlocked.Decrement(ref overlay._showing);
        }
    }
}
