using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using LannoDor.Core.ViewModels.Shared;

namespace LannoDor.Core.Models.SmartPath
{
    /// <summary>
    /// The text of a smart path comment annotation holds its whole thread: a JSON array of
    /// comments, each with its text, date and author. Text that is not such an array is one
    /// comment with no date or author.
    /// </summary>
    public static class SmartPathCommentThread
    {
        private class Entry
        {
            public string Comment { get; set; }

            public string Text { get; set; }

            public DateTimeOffset? Date { get; set; }

            public string Username { get; set; }

            public string Author { get; set; }
        }

        public static IEnumerable<CommentItemViewModel> Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Enumerable.Empty<CommentItemViewModel>();

            if (text.TrimStart().StartsWith("["))
            {
                try
                {
                    var entries = JsonConvert.DeserializeObject<List<Entry>>(text) ?? new List<Entry>();
                    return entries
                        .Where(e => e != null)
                        .Select(e => new CommentItemViewModel(e.Comment ?? e.Text ?? string.Empty, e.Date ?? default, e.Username ?? e.Author ?? string.Empty))
                        .ToList();
                }
                catch (JsonException)
                {
                    // Not a thread after all: shown as a single comment below.
                }
            }

            return new[] { new CommentItemViewModel(text, default, string.Empty) };
        }
    }
}
