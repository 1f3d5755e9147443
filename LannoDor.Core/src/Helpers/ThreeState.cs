namespace LannoDor.Core.Helpers
{
	/// <summary>
	/// A value that takes one of three states.
	/// </summary>
	public enum ThreeState
	{
		One,
		Two,
		Three
	}
}
