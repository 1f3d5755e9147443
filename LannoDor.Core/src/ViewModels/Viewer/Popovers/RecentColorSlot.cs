/*
 * Holds one entry in a row of recent colors, and a slot built with a null color counts as empty.
 */
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    public class RecentColorSlot
    {
        public RecentColorSlot(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
        public bool HasColor => Color != null;
    }
}
