/*
 * Holds the text a prompt returned and an optional checked state.
 */
namespace LannoDor.Core.PlatformIntegrations;

public class PromptResult
{
	public bool? IsChecked { get; set; }
	public string Text { get; set; }
}
