using System;

namespace Models.Navigation
{
	/// <summary>
	/// Document navigator nav model.
	/// </summary>
	public class DocumentDetailNavModel
	{
		/// <summary>
		/// Gets or sets the document identifier.
		/// </summary>
		/// <value>The document identifier.</value>
		public Guid DocumentId { get; set; }

		/// <summary>
		/// False unless the caller sets it when opening document details.
		/// </summary>
		public bool ShowAllowNavigationToViewer { get; set; }
	}
}
