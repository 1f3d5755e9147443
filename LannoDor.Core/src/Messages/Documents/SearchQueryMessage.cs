/*
 * Messenger message carrying a search query string, null until the publisher assigns it.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages.Documents
{
    public class SearchQueryMessage : MvxMessage
    {
        public string SearchQuery { get; set; }

        public SearchQueryMessage(object sender) : base(sender)
        {
        }
    }
}
