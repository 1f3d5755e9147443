/*
 * Messenger message carrying a photo id, an untyped parameter and a PhotoMenuAction; the
 * constructor sets all three, after which only the action can be reassigned by publisher or
 * subscribers.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Enums;
using System;

namespace LannoDor.Core.Messages.Photos
{
    public class PhotoMenuActionMessage : MvxMessage
    {
        public Guid PhotoId { get; }

        public object Parameter { get; }

        // "ref" - Changes to this property will impact subscribers to the message
        public PhotoMenuAction PhotoMenuAction { get; set; }

        public PhotoMenuActionMessage(object sender, Guid photoId, object parameter, PhotoMenuAction action) : base(sender)
        {
            PhotoId = photoId;
            Parameter = parameter;
            PhotoMenuAction = action;
        }
    }
}
