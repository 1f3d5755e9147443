/*
 * Describes one image by its local path and optional remote URL, with its camera origin, an edit
 * flag, when it was taken and its first file name.
 */
namespace LannoDor.Core.Services.Entities
{
    using LannoDor.Client.Entities;

    using System;
    using System.IO;

    public class ImageResult
    {
        public Guid Id { get; set; }

        public string LocalPath { get; set; }

        public string RemoteUrl { get; set; }

        public bool IsPhotoFromCamera { get; set; }

        public bool ShouldEdit { get; set; }

        public DateTimeOffset? TakenOn { get; set; }

        public string OriginalFileName { get; set; }

        /// <summary>
        /// Computed from LocalPath on each read, so "photos/a.jpg" gives "a.jpg" and a null
        /// LocalPath gives null.
        /// </summary>
        public string FileName => Path.GetFileName(LocalPath);
    }
}
