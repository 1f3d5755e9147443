/*
 * Builds an MvvmCross bundle that tells the receiving navigation not to animate.
 */
using System.Collections.Generic;
using MvvmCross.ViewModels;

namespace Helpers
{
    public static class MvxBundleHelper
    {
        public const string AnimatedKey = "Animated";

        public static MvxBundle NoAnimationBundle()
        {
            // The single entry stores bool.ToString(), so receivers read the string "False" under
            // AnimatedKey.
            return new MvxBundle(new Dictionary<string, string>
            {
                {AnimatedKey, false.ToString()}
            });
        }
    }
}
