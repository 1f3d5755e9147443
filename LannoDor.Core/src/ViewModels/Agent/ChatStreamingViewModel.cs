/*
 * Streaming state for display: Update stores the text and sets IsThinkingOnly true only while
 * thinking with no text yet, e.g. Update(true, "") gives true, Update(false, "Hi") gives false.
 */
using MvvmCross.ViewModels;

namespace LannoDor.Core.ViewModels.Agent;

public class ChatStreamingViewModel : MvxNotifyPropertyChanged
{
    private bool _isThinkingOnly;
    private string _text;

    public bool IsThinkingOnly
    {
        get => _isThinkingOnly;
        set => SetProperty(ref _isThinkingOnly, value);
    }

    public string Text
    {
        get => _text;
        set
        {
            if (SetProperty(ref _text, value))
                RaisePropertyChanged(nameof(IsThinkingOnly));
        }
    }

    public void Update(bool isThinking, string streamingText)
    {
        Text = streamingText;
        IsThinkingOnly = isThinking && string.IsNullOrEmpty(streamingText);
    }
}
