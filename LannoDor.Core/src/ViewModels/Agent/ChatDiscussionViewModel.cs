/*
 * Holds one chat: a random id fixed at creation, its message list, and the storage and thread ids
 * that stream headers fill in later.
 */
using System.Collections.ObjectModel;
using MvvmCross.ViewModels;

namespace LannoDor.Core.ViewModels.Agent;

public class ChatDiscussionViewModel : MvxNotifyPropertyChanged
{
    public Guid Id { get; }

    public ObservableCollection<ChatMessageViewModel> Messages { get; }

    public string StorageId { get; set; }

    public string ThreadId { get; set; }

    public ChatDiscussionViewModel()
    {
        Id = Guid.NewGuid();
        Messages = new ObservableCollection<ChatMessageViewModel>();
    }
}
