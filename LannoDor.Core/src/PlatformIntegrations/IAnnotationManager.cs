/*
 * Platform contract for drawing and managing annotation views, scoped by a context string.
 * Annotations are added and removed per layer id, then drawn, selected, unselected and redrawn by
 * id within a context. SetAnnotationManagerContext pairs a context name with a main container and
 * an edition container. Scale, zoom, animation state and canvas size are also read or set per
 * context.
 */
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.ViewModels.Annotations;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IAnnotationManager
    {
        void Add(AnnotationViewModel[] annotations, Guid layerId, bool isLayerVisible);
        void Remove(AnnotationViewModel[] annotations, Guid layerId);
        /// <summary>
        /// updatePath defaults to false; the overload below draws several ids in one call.
        /// </summary>
        void Draw(Guid id, string context, bool updatePath = false);
        void Draw(IEnumerable<Guid> ids, string context, bool updatePath = false);
        /// <summary>
        /// context defaults to an empty string here, while GetCenterOfDocumentViewer and RedrawAll
        /// default to "Main".
        /// </summary>
        void SelectAnnotation(Guid id, string context = "");
        void UnselectAnnotation(Guid id, string context = "");
        void SetAnnotationManagerContext(string context, object mainContainer, object editionContainer);
        void UpdateAnnotationsVisibilityForLayer(Guid id);
        void UpdateAnnotationsVisibilityForSmartPathLayer(Guid id);
        void DeleteLayer(Guid id);
        void Reset(string context, bool removeContext = false);
        float GetScale(string context);
        float GetZoom(string context);
        void ResetZoom(string context);
        void SetScale(float scale, string context);
        void SetEditionContainerAnimationState(bool isMoving, string context);
        void SetContainersAnimationState(bool isMoving, string context);
        /// <summary>
        /// Returns object, so callers must cast the result to the platform's own view type.
        /// </summary>
        object GetPhysicalAnnotation(Guid id, string context);
        /// <summary>
        /// The CancellationToken comes first so a caller can cancel the pixel count for one
        /// annotation.
        /// </summary>
        void CountPixelsForArea(CancellationToken ct, Guid id, string context);
        object GetAccessoryPositionRect(AnnotationViewModel annotation);
        Point GetCenterOfDocumentViewer(string context = "Main");
        void SetAnnotationSubElements(Guid id, string groupName, object[] subElements);
        void DrawAnnotationSubElements(Guid id, string groupName, bool isVisible);
        void RedrawAll(string context = "Main");
        bool IsAnnotationInsideContainer(AnnotationViewModel annotation, string context);
        Size GetCanvasSize(string context);
    }
}
