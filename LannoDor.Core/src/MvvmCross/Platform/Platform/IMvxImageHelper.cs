/*
 * Declares a disposable image helper that holds default, error and source image paths plus size
 * limits, and raises ImageChanged with a T image.
 */
using System;

namespace MvvmCross.Platform.Platform
{
    public interface IMvxImageHelper<T> : global::System.IDisposable
        where T : class
    {
        string DefaultImagePath { get; set; }

        string ErrorImagePath { get; set; }

        string ImageUrl { get; set; }

        /// <summary>
        /// Subscribers receive the new image wrapped in MvxValueEventArgs&lt;T&gt;.
        /// </summary>
        event EventHandler<MvvmCross.Base.MvxValueEventArgs<T>> ImageChanged;

        int MaxWidth { get; set; }

        int MaxHeight { get; set; }
    }
}
