/*
 * Messenger message reporting a user id and whether that user is selected; both properties have
 * private setters, so only the constructor assigns them.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace LannoDor.Core.Messages.Favorites
{
    public class UserSelectedChangedMessage : MvxMessage
    {
        public UserSelectedChangedMessage(object sender, Guid userId, bool selected) : base(sender)
        {
            UserId = userId;
            Selected = selected;
        }

        public Guid UserId { get; private set; }

        public bool Selected { get; private set; }
    }
}
