using System.Linq;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Client.Entities.SmartPath;

namespace LannoDor.Core.ViewModels.Annotations;

public static class AnnotationViewModelExtensions
{
	public static bool IsValid(this AnnotationViewModel model)
	{
		if (model == null)
			return false;

		// A NaN or infinite scale, rotation, thickness or font size makes the annotation invalid
		// whatever its type.
		if (model.InitialScale.IsNaNOrInfinity() ||
			model.Rotation.IsNaNOrInfinity() ||
			model.Thickness.IsNaNOrInfinity() ||
			model.FontSize.IsNaNOrInfinity())
			return false;

		// Line-like types need at least two points in the first stroke, a measure its measure data
		// too; the listed fixed stamps are always valid, and other types need valid bounds and must
		// be drawable.
		return model.AnnotationType switch
		{
			AnnotationType.ArrowStamp => false,
			AnnotationType.SmartPath => false,
			AnnotationType.Issue => model.Issue != null,
			AnnotationType.Line or AnnotationType.Arrow or AnnotationType.Marking
				or AnnotationType.Cloud
				or AnnotationType.Measure => model.Strokes.FirstOrDefault()?.Points?.Length >= 2 && (model.Measure != null || !model.IsMeasure),
			AnnotationType.CrossOnlyStamp or AnnotationType.CircleOnlyStamp or AnnotationType.CheckOnlyStamp
				or AnnotationType.XLargeStamp or AnnotationType.StampCombo => true,
			_ => model.HasValidBounds && model.CanBeDrawn
		};
	}

	/// <summary>
	/// Lower numbers draw first, so issues, at 1000, always draw on top; unlisted types share 6,
	/// after the listed area and marker types.
	/// </summary>
	public static int GetDrawOrder(this SmartPathAnnotationType annotationType)
	{
		return annotationType switch
		{
			SmartPathAnnotationType.Marking => 1,
			SmartPathAnnotationType.PolyMarking => 2,
			SmartPathAnnotationType.CloudArea => 3,
			SmartPathAnnotationType.PhotoArea => 4,
			SmartPathAnnotationType.PoiMarker => 5,
			SmartPathAnnotationType.Issue => 1000,
			_ => 6
		};
	}
}
