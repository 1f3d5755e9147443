/*
 * Messenger message carrying a photo view model to insert, set by the constructor and read-only
 * afterwards.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Messages.Photos
{
    public class InsertPhotoMessage : MvxMessage
    {
        public IPhotoViewModel Photo { get; }

        public InsertPhotoMessage(object sender, IPhotoViewModel photo) : base(sender)
        {
            Photo = photo;
        }
    }
}
