/*
 * Runs a streamed chat with an agent for one project. Prepare must run before Initialize, which
 * loads or creates the project's discussion in the context manager and builds the session JSON
 * that every later SendMessage passes on. Each reply arrives as an observable: headers fill the
 * discussion's thread and storage ids, and deltas grow StreamingText on the main thread.
 * Completion, error, Cancel and NewChat each commit any partial text and reset the stream state,
 * while IsThinking and StreamingText together derive IsStreaming, which gates sending.
 */
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Base;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.Agent;
using LannoDor.Core.Models.Navigation;
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.ViewModels.Agent;

public class AgentViewModel : BaseViewModel<AgentNavModel>
{
    private ChatDiscussionViewModel _discussion;
    private string _streamingText;
    private bool _isThinking;
    private bool _isStreaming;
    private bool _isWelcomeVisible;
    private string _messageText;
    private Guid _projectId;
    private bool _isCancelling;

    /// <summary>
    /// Created for each send and disposed in CleanupStream; Cancel trips it so the agent service's
    /// request stops.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Holds the current reply subscription; assigning a new value or null disposes the previous
    /// one, so a reset also stops further events.
    /// </summary>
    private readonly SerialDisposable _streamSubscription = new();

    public ChatDiscussionViewModel Discussion
    {
        get => _discussion;
        private set
        {
            // Messages is read through Discussion, so its change is raised here for bindings to
            // move to the new collection.
            if (SetProperty(ref _discussion, value))
                RaisePropertyChanged(nameof(Messages));
        }
    }

    public ObservableCollection<ChatMessageViewModel> Messages =>
        Discussion?.Messages;

    public string StreamingText
    {
        get => _streamingText;
        private set
        {
            // A new delta or a reset can change IsStreaming, so the derived state is recomputed on
            // every actual change.
            if (SetProperty(ref _streamingText, value))
                UpdateStreamingState();
        }
    }

    public bool IsThinking
    {
        get => _isThinking;
        private set
        {
            if (SetProperty(ref _isThinking, value))
                UpdateStreamingState();
        }
    }

    public bool IsStreaming
    {
        get => _isStreaming;
        private set => SetProperty(ref _isStreaming, value);
    }

    public bool IsWelcomeVisible
    {
        get => _isWelcomeVisible;
        private set => SetProperty(ref _isWelcomeVisible, value);
    }

    public string MessageText
    {
        get => _messageText;
        set
        {
            if (SetProperty(ref _messageText, value))
                SendMessageCommand?.RaiseCanExecuteChanged();
        }
    }

    public ICommand SendMessageCommand { get; private set; }
    public ICommand CancelCommand { get; private set; }
    public ICommand NewChatCommand { get; private set; }
    public ICommand SetFeedbackCommand { get; private set; }

    private readonly IAgentService _agentService;
    private readonly IContextManager _contextManager;
    private readonly IMvxMainThreadAsyncDispatcher _dispatcher;
    /// <summary>
    /// Completed by whichever ends the send first (stream completion, error, Cancel or NewChat) so
    /// the awaiting SendMessage returns; later TrySetResult calls have no effect.
    /// </summary>
    private TaskCompletionSource<bool> _sendCompletionSource;
    private string _sessionDataJson;

    public AgentViewModel(IAgentService agentService, IContextManager contextManager, IMvxMainThreadAsyncDispatcher dispatcher)
    {
        _agentService = agentService;
        _contextManager = contextManager;
        _dispatcher = dispatcher;
    }

    public override void Prepare(AgentNavModel parameter)
    {
        _projectId = parameter.ProjectId;
    }

    public override async Task Initialize()
    {
        await base.Initialize();

        // A discussion kept for this project is reused, so reopening the view shows earlier
        // messages; otherwise a fresh one is registered.
        var existingDiscussion = _contextManager.Agent.Get(_projectId);
        if (existingDiscussion != null)
        {
            Discussion = existingDiscussion;
        }
        else
        {
            Discussion = new ChatDiscussionViewModel();
            _contextManager.Agent.Set(_projectId, Discussion);
        }

        UpdateWelcomeVisibility();
        await BuildSessionData();
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        SendMessageCommand = CommandFactory.CreateAsyncCommand(SendMessage, CanSendMessage);
        CancelCommand = CommandFactory.CreateCommand(Cancel);
        NewChatCommand = CommandFactory.CreateCommand(NewChat);
        SetFeedbackCommand = CommandFactory.CreateCommand<FeedbackParams>(SetFeedback);
    }

    /// <summary>
    /// Blocks a second send while a reply is still thinking or streaming.
    /// </summary>
    private bool CanSendMessage() =>
        !string.IsNullOrWhiteSpace(MessageText) && !IsStreaming;

    private void UpdateStreamingState()
    {
        // Example: thinking with empty text gives true; after the first delta IsThinking is false
        // but the text is non-empty, still true; after a reset both are false, giving false.
        IsStreaming = IsThinking || !string.IsNullOrEmpty(StreamingText);
        SendMessageCommand?.RaiseCanExecuteChanged();
    }

    private async Task SendMessage()
    {
        var text = MessageText.Trim();
        MessageText = string.Empty;

        var userMessage = new ChatMessageViewModel
        {
            Id = Guid.NewGuid(),
            Sender = ChatSender.User,
            Text = text,
            Date = DateTime.UtcNow
        };

        Discussion.Messages.Add(userMessage);
        UpdateWelcomeVisibility();

        IsThinking = true;
        StreamingText = string.Empty;

        _cancellationTokenSource = new CancellationTokenSource();

        try
        {
            var observable = _agentService.SendMessage(text, userMessage.Id.ToString(), _sessionDataJson, Discussion.ThreadId, Discussion.StorageId, _cancellationTokenSource.Token);
            // Captured in a local so the delta handler checks this send's completion and not a
            // later send's source.
            var completionSource = _sendCompletionSource = new TaskCompletionSource<bool>();

            // Subscription work runs on the task pool; deltas, errors and completion are then
            // dispatched to the main thread, while headers are applied on the emitting thread.
            _streamSubscription.Disposable = observable
                .SubscribeOn(TaskPoolScheduler.Default)
                .Subscribe(
                streamEvent =>
                    {
                        switch (streamEvent)
                        {
                            case ChatSessionHeadersEvent headers:
                                // These ids are sent back on the next SendMessage so the agent
                                // continues the same thread.
                                Discussion.ThreadId = headers.ThreadId;
                                Discussion.StorageId = headers.StorageId;
                                break;
                            case ChatDeltaEvent deltaEvent:
                                _dispatcher.ExecuteOnMainThreadAsync(() =>
                                {
                                    // Deltas queued before this send ended are dropped.
                                    if (completionSource.Task.IsCompleted) return;
                                    IsThinking = false;
                                    StreamingText += deltaEvent.Delta;
                                });
                                break;
                        }
                    },
                onError: ex => _dispatcher.ExecuteOnMainThreadAsync(() =>
                    {
                        CommitPartialResponse();

                        // A cancelled request can end as an error; the flag set by Cancel keeps it
                        // from adding the error message.
                        if (!_isCancelling)
                        {
                            AddErrorMessage();
                        }

                        ResetStreamState();
                        _sendCompletionSource?.TrySetResult(true);
                    }),
                onCompleted: () => _dispatcher.ExecuteOnMainThreadAsync(() =>
                    {
                        CommitPartialResponse();
                        ResetStreamState();
                        _sendCompletionSource?.TrySetResult(true);
                    })
            );
            
            await _sendCompletionSource.Task;
        }
        catch (Exception)
        {
            // Reached when calling the service or subscribing throws synchronously; partial text,
            // an error message and a reset follow as in onError.
            CommitPartialResponse();
            AddErrorMessage();
            ResetStreamState();
        }
    }

    private void Cancel()
    {
        // Set before cancelling so an error raised by the cancelled token is not shown as an agent
        // error.
        _isCancelling = true;
        if (_cancellationTokenSource is not null && !_cancellationTokenSource.IsCancellationRequested)
        {
            _cancellationTokenSource.Cancel();
        }

        CommitPartialResponse();
        ResetStreamState();
        // Releases the awaiting SendMessage at once instead of waiting for the stream to end.
        _sendCompletionSource?.TrySetResult(true);
    }

    private void NewChat()
    {
        // The new discussion replaces the project's stored one, so the old thread and storage ids
        // are not sent again.
        Discussion = new ChatDiscussionViewModel();
        _contextManager.Agent.Set(_projectId, Discussion);
        UpdateWelcomeVisibility();
        ResetStreamState();
        _sendCompletionSource?.TrySetResult(true);
    }

    private void SetFeedback(FeedbackParams feedbackParams)
    {
        if (feedbackParams is null) return;

        // Feedback only targets messages of the current discussion; a null parameter or unknown id
        // is ignored.
        var message = Discussion.Messages.FirstOrDefault(m => m.Id == feedbackParams.MessageId);
        if (message is null) return;

        // Like and dislike toggle and exclude each other. Example: Like false and Dislike true, a
        // positive click gives Like true and Dislike false.
        if (feedbackParams.IsPositive)
        {
            message.Like = !message.Like;
            if (message.Like) message.Dislike = false;
        }
        else
        {
            message.Dislike = !message.Dislike;
            if (message.Dislike) message.Like = false;
        }
        
        // True when either flag is set, so clearing a vote sends nothing; the Like value tells the
        // service whether the feedback is positive.
        if (message.Like is not false || message.Dislike is true)
        {
            _agentService.TrackFeedback(_projectId, message.Id, message.Like).FireAndForget();
        }
    }

    private void CommitPartialResponse()
    {
        // Nothing is added when no delta arrived, for example a cancel while still thinking.
        if (!string.IsNullOrEmpty(StreamingText))
        {
            var agentMessage = new ChatMessageViewModel
            {
                Id = Guid.NewGuid(),
                Sender = ChatSender.Agent,
                Text = StreamingText,
                Date = DateTime.UtcNow
            };
            Discussion.Messages.Add(agentMessage);
            _contextManager.Agent.Set(_projectId, Discussion);
        }
    }

    private void AddErrorMessage()
    {
        var errorMessage = new ChatMessageViewModel
        {
            Id = Guid.NewGuid(),
            Sender = ChatSender.Agent,
            Text = Localize("agent_error_message"),
            Date = DateTime.UtcNow
        };
        Discussion.Messages.Add(errorMessage);
        _contextManager.Agent.Set(_projectId, Discussion);
    }

    private void ResetStreamState()
    {
        StreamingText = string.Empty;
        IsThinking = false;
        _isCancelling = false;
        CleanupStream();
    }

    private void UpdateWelcomeVisibility()
    {
        IsWelcomeVisible = Discussion.Messages.Count == 0;
    }

    private async Task BuildSessionData()
    {
        _sessionDataJson = await _agentService.BuildSessionData(_projectId);
    }

    private void CleanupStream()
    {
        // The subscription is disposed before the token source so delivery stops first; the source
        // is nulled so a later Cancel skips it.
        _streamSubscription.Disposable = null;
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }

    public override void ViewDestroy(bool viewFinishing = true)
    {
        // Stops any running reply when the view goes away so events no longer reach it.
        CleanupStream();
        base.ViewDestroy(viewFinishing);
    }
}
