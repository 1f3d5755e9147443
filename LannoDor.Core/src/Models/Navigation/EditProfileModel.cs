/*
 * Carries a profile property name, its display title and its value for editing.
 */
namespace Models.Navigation
{
	public class EditProfileModel
	{
		public string Value { get; set; }

		public string Title { get; set; }

		public string PropertyName { get; set; }
	}
}
