/*
 * Tag with an Id and Text. AutoCompleteViewModel takes it in AddTagCommand and stores copies of
 * it.
 */
using MvvmCross.ViewModels;
using LannoDor.Core.Interfaces;
using System;

namespace LannoDor.Core.ViewModels
{
    public class ResourceViewModel : MvxViewModel, ITag
    {
        public Guid Id { get; set; }
        public string Text { get; set; }
    }
}
