/*
 * Result of taking or picking a photo: its bytes, source, path and capture time.
 */
using LannoDor.Core.Extensions;
using System;

namespace LannoDor.Core.PlatformIntegrations;

public class TakeOrSelectPhotoResult
{
	public byte[] PhotoBytes { get; set; }
	public bool IsFromCamera { get; set; }
	public bool ShouldEdit { get; set; }
	public string Path { get; set; }
	public string OriginalFileName { get; set; }
	public DateTimeOffset? TakenOn { get; set; }
	/// <summary>
	/// Based only on PhotoBytes.None(), so Path and the other fields do not affect it.
	/// </summary>
	public bool Success { get => !PhotoBytes.None(); } 
}
