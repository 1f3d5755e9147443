// Replaces MvvmCross for this project: the static entry point to the IoC container.
using MvvmCross.IoC;

namespace MvvmCross
{
    public static class Mvx
    {
        /// <summary>
        /// The container that App.Initialize registers into and everything resolves from. A host
        /// (or a test) may swap in a fresh container before it starts the app.
        /// </summary>
        public static IMvxIoCProvider IoCProvider { get; set; } = new MvxIoCContainer();
    }
}
