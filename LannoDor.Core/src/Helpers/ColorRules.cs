using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.Helpers;

/// <summary>
/// Which annotation types take a user colour. Kept beside LineStyleRules because the two must agree — a shape that can
/// be dashed is also one that can be coloured.
/// </summary>
public static class ColorRules {
	/// <summary>
	/// Which annotation types take a user colour: the listed shapes, plus every type that takes a line style.
	/// </summary>
	/// <param name="type">The annotation type to check.</param>
	/// <returns>True if the annotation takes a user colour</returns>
	public static bool TakesColor(this AnnotationType type) {
		switch (type) {
			case AnnotationType.Circle:
			case AnnotationType.Pushpin:
			case AnnotationType.Polygon:
			case AnnotationType.Rectangle:
				return true;
			default:
				// Falling through to TakesLineStyle keeps every line-styled type colourable, so a
				// type added there gains a colour without touching this list.
				return type.TakesLineStyle();
		}
	}
}
