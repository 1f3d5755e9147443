// Stands for the platform's IContextMenuService: records the menus it is asked to show.
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class ContextMenuService : IContextMenuService
{
    public object? Context { get; private set; }

    public List<object?> Shown { get; } = new();

    public bool IsOpen { get; private set; }

    public void SetContext(object view) => Context = view;

    public void Show(object data = null)
    {
        lock (Shown) Shown.Add(data);
        IsOpen = true;
    }

    public void Close() => IsOpen = false;
}
