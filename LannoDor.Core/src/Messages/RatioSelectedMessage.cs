/*
 * Messenger message carrying a RatioModel, the nested type brought in by the static using of
 * Ratios; it stays settable after construction.
 */
using MvvmCross.Plugin.Messenger;
using static LannoDor.Core.ViewModels.Editor.Ratios;

namespace LannoDor.Core.Messages
{
    public class RatioSelectedMessage : MvxMessage
    {
        public RatioModel Ratio { get; set; }

        public RatioSelectedMessage(object sender, RatioModel ratio) : base(sender)
        {
            Ratio = ratio;
        }
    }
}
