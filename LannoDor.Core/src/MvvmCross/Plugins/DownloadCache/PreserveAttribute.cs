using System;

namespace MvvmCross.Plugins.DownloadCache
{
    /// <summary>
    /// Tells a platform linker to keep the marked type (and, with AllMembers, all its members).
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
    }
}
