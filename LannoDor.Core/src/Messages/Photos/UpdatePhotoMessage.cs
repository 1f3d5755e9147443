/*
 * Messenger message carrying an updated photo view model, set by the constructor and read-only
 * afterwards.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Messages.Photos
{
    public class UpdatePhotoMessage : MvxMessage
    {
        public IPhotoViewModel Photo { get; }

        public UpdatePhotoMessage(object sender, IPhotoViewModel photo) : base(sender)
        {
            Photo = photo;
        }
    }
}
