namespace LannoDor.Core.Helpers
{
	/// <summary>
	/// Phases of a touch gesture.
	/// </summary>
	public enum TouchState
	{
		None,
		Start,
		Move,
		End,
		Tap
	}
}
