/*
 * One chat message with sender, text and date; only Like and Dislike raise change notifications,
 * so only those two reach bindings after creation.
 */
using MvvmCross.ViewModels;
using LannoDor.Core.Models.Agent;

namespace LannoDor.Core.ViewModels.Agent;

public class ChatMessageViewModel : MvxNotifyPropertyChanged
{
    private bool _like;
    private bool _dislike;

    public Guid Id { get; set; }

    public ChatSender Sender { get; set; }

    public string Text { get; set; }

    public DateTime Date { get; set; }

    public bool Like
    {
        get => _like;
        set => SetProperty(ref _like, value);
    }

    public bool Dislike
    {
        get => _dislike;
        set => SetProperty(ref _dislike, value);
    }
}
