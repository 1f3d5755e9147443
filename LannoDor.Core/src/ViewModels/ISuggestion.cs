using MvvmCross.ViewModels;
using System;

namespace LannoDor.Core.ViewModels
{
    /// <summary>
    /// View model representing the suggestion returned for a given query
    /// </summary>
    public interface ISuggestion : IMvxViewModel
    {
        public Guid Id { get; set; }
        public string Text { get; }
        public DateTimeOffset? LastUsedDate { get; set; }
    }
}
