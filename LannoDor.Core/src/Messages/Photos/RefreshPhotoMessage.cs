/*
 * Messenger message pairing a photo id with an image cache path string; the constructor sets both,
 * and both are read-only afterwards.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace LannoDor.Core.Messages.Photos
{
    public class RefreshPhotoMessage : MvxMessage
    {
        public Guid PhotoId { get; }

        public string ImageCachePath { get; }

        public RefreshPhotoMessage(object sender, Guid photoId, string imageCachePath) : base(sender)
        {
            PhotoId = photoId;
            ImageCachePath = imageCachePath;
        }
    }
}
