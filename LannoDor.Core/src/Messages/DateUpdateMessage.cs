/*
 * Messenger message carrying a selected date with its offset, set by the constructor and still
 * settable afterwards.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace LannoDor.Core.Messages
{
    public class DateUpdateMessage : MvxMessage
    {
        public DateTimeOffset SelectedDate { get; set; }

        public DateUpdateMessage(object sender, DateTimeOffset selectedDate) : base(sender)
        {
            SelectedDate = selectedDate;
        }
    }
}
