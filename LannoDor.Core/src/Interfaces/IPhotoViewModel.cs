/*
 * Declares a photo item for views: id and dates, uploader and title text, remote and local image
 * locations, selection and change state, an edit flag and a menu command. Only LocalImagePath and
 * IsReadOnly are settable.
 */
using System;
using System.Windows.Input;

namespace LannoDor.Core.Interfaces
{
    public interface IPhotoViewModel
    {
        Guid Id { get; }
        DateTimeOffset CreatedOn { get; }
        DateTimeOffset TakenOn { get; }
        string UploaderName { get; }
        string Title { get; }
        string Url { get; }
        string ThumbnailUrl { get; }
        string LocalPath { get; }
        string ErrorImagePath { get; }
        string LocalImagePath { get; set; }
        bool Selected { get; }
        bool IsReadOnly { get; set; }
        bool HasChanges { get; }
        string Notes { get; }
        ICommand PhotoMenuCommand { get; }
        bool CanEditPhoto { get; }

        /// <summary>
        /// Takes the image cache path as an argument rather than reading it from a property.
        /// </summary>
        void RefreshLocalImage(string imageCachePath);
        void DiscardTitle();
    }
}
