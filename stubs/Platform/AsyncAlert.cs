// Stands for the platform's IAsyncAlert (dialogs): records each alert (title, message, buttons)
// and answers as the user would with the answers queued by AnswerNext; with none queued the user
// presses the positive (first) button, and a prompt is cancelled (null).
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class AsyncAlert : IAsyncAlert
{
    public record Alert(string Title, string Message, string[] Buttons);

    private readonly Queue<object> _answers = new();

    public List<Alert> Shown { get; } = new();

    public Alert? Last { get { lock (Shown) return Shown.LastOrDefault(); } }

    /// <summary>Queues the user's next answer: a bool (positive or not), an AlertResult, or the text typed into a prompt.</summary>
    public void AnswerNext(object answer)
    {
        lock (_answers) _answers.Enqueue(answer);
    }

    private object? Record(string title, string message, params string[] buttons)
    {
        lock (Shown) Shown.Add(new Alert(title, message, buttons.Where(b => b is not null).ToArray()));
        lock (_answers) return _answers.Count > 0 ? _answers.Dequeue() : null;
    }

    private bool Confirm(string title, string message, string positive, string negative)
        => Record(title, message, positive, negative) is not bool answer || answer;

    public Task ShowSystem(string title, string message, string button, Action action = null)
    {
        Record(title, message, button);
        action?.Invoke();
        return Task.CompletedTask;
    }

    public Task Show(string title, string message, string button, Action action = null, bool shouldDismiss = true)
    {
        Record(title, message, button);
        action?.Invoke();
        return Task.CompletedTask;
    }

    public Task<bool> ShowSystem(string title, string message, string positiveButton, string negativeButton, string headerTemplate = null)
        => Task.FromResult(Confirm(title, message, positiveButton, negativeButton));

    public Task<bool> Show(string title, string message, string positiveButton, string negativeButton)
        => Task.FromResult(Confirm(title, message, positiveButton, negativeButton));

    public Task<AlertResult> ShowYesNoOrCancel(string title, string message, string positiveButton, string negativeButton, string cancelButton)
    {
        var answer = Record(title, message, positiveButton, negativeButton, cancelButton);
        // A queued bool maps to Yes or No; only a queued AlertResult can give Cancel.
        return Task.FromResult(answer switch
        {
            AlertResult result => result,
            bool positive => positive ? AlertResult.Yes : AlertResult.No,
            _ => AlertResult.Yes,
        });
    }

    public Task<bool> ShowDestructive(string title, string message, string warningMessage, string positiveButton, string negativeButton)
        => Task.FromResult(Confirm(title, $"{message}\n{warningMessage}", positiveButton, negativeButton));

    public void ShowText(string text, Action closeAction)
    {
        Record("", text);
        closeAction?.Invoke();
    }

    public Task<string> Prompt(string title, string message, string positiveButton, string negativeButton, string placeholder = "", bool isNumeric = false,
        bool isEmail = false, bool isPassword = false, bool isMultiline = false, string prefilledValue = "", System.Drawing.Color? positiveBackgroundColor = null)
        => Task.FromResult(Record(title, message, positiveButton, negativeButton) as string);

    public Task<PromptResult> PromptWithCheckbox(string title, string message, string positiveButton, string negativeButton, string placeholder = "",
        bool isNumeric = false, bool isEmail = false, string prefilledValue = "", string checkboxText = null)
    {
        var answer = Record(title, message, positiveButton, negativeButton);
        return Task.FromResult(answer switch
        {
            PromptResult result => result,
            string text => new PromptResult { Text = text, IsChecked = false },
            _ => null,
        });
    }
}
