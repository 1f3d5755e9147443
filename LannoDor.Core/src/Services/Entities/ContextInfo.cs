/*
 * Mutable display bundle made of text, an optional image name, a spin flag and two optional
 * document text sync status strings. Everything except the text defaults to null or false.
 */
using LannoDor.Client.Entities;

namespace LannoDor.Core.Services.Entities
{
	public class ContextInfo
	{
		public ContextInfo(string text, string imageName = null, bool spinImage = false, string documentTextSyncStatus = null, string documentTextSyncStatusShort = null)
		{
			Text = text;
			ImageName = imageName;
			SpinImage = spinImage;
			DocumentTextSyncStatus = documentTextSyncStatus;
			DocumentTextSyncStatusShort = documentTextSyncStatusShort;
		}

		public string Text { get; set; }
		public string ImageName { get; set; }
		public bool SpinImage { get; set; }
		public string DocumentTextSyncStatus { get; set; }
		public string DocumentTextSyncStatusShort { get; set; }
	}
}
