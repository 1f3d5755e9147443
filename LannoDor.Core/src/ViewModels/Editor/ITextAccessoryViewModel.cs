/*
 * Text accessory contract: placed by a point and an AccessoryOrientation, tied to one annotation
 * id, and closed or refreshed on request.
 */
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.ViewModels.Annotations;
using System;

namespace LannoDor.Core.ViewModels.Editor
{
    public interface ITextAccessoryViewModel
    {
        void SetAccessoryPositionAndOrientation(Point position, AccessoryOrientation orientation);
        Guid GetAnnotationId();
        void Close();
        void Refresh();
    }
}
