/*
 * Platform contract for awaited alerts, confirmations and text prompts. Single-button Show and
 * ShowSystem return no value and take an optional action; two-button variants return a bool, and
 * ShowYesNoOrCancel returns an AlertResult for three choices.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IAsyncAlert
    {
        Task ShowSystem(string title, string message, string button, Action action = null);

        /// <summary>
        /// shouldDismiss defaults to true; the matching ShowSystem overload has no such flag.
        /// </summary>
        Task Show(string title, string message, string button, Action action = null, bool shouldDismiss = true);

        Task<bool> ShowSystem(string title, string message, string positiveButton, string negativeButton, string headerTemplate = null);

        Task<bool> Show(string title, string message, string positiveButton, string negativeButton);

        Task<AlertResult> ShowYesNoOrCancel(string title, string message, string positiveButton, string negativeButton, string cancelButton);

        Task<bool> ShowDestructive(string title, string message, string warningMessage, string positiveButton, string negativeButton);

        void ShowText(string text, Action closeAction);

        /// <summary>
        /// Input-mode flags all default to false, and positiveBackgroundColor is a nullable
        /// System.Drawing.Color that defaults to null.
        /// </summary>
        Task<string> Prompt(string title, string message, string positiveButton, string negativeButton, string placeholder = "", bool isNumeric = false, bool isEmail = false, bool isPassword = false, bool isMultiline = false, string prefilledValue = "", Color? positiveBackgroundColor = null);
        /// <summary>
        /// Unlike Prompt, this overload has no password or multiline flags, returns a PromptResult,
        /// and checkboxText defaults to null.
        /// </summary>
        Task<PromptResult> PromptWithCheckbox(string title, string message, string positiveButton, string negativeButton, string placeholder = "", bool isNumeric = false, bool isEmail = false, string prefilledValue = "", string checkboxText = null);
    }
}
