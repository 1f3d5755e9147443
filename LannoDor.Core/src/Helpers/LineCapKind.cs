namespace LannoDor.Core.Helpers
{
	/// <summary>
	/// Stroke end cap styles.
	/// </summary>
	public enum LineCapKind
	{
		Default,
		Butt,
		Round
	}
}
