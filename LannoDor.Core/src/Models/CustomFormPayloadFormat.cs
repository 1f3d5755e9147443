namespace LannoDor.Core.Models
{
    /// <summary>
    /// Picks the body shape for a custom form submission; only WebFormData can carry a picked file.
    /// </summary>
    public enum CustomFormPayloadFormat
	{
		/// <summary>
		/// Payload delivered as <c>{"response": {...}}</c>. Native-json form;
		/// no file upload support.
		/// </summary>
		SdkResponse,
		/// <summary>
		/// Payload delivered as multipart form data with the response flat on
		/// top and the picked file attached as <c>datafile</c>. Web-form shape;
		/// supports file upload.
		/// </summary>
		WebFormData,
	}
}
