/*
 * Reads the start URL and a cache id from legacy navigation parameters, converting the cache id
 * with SafeToGuid.
 */
using System;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels
{
	public class EmbeddedWebBrowserViewModel : BaseViewModel
	{
		public string StartUrl { get; set; } = null!;
		public Guid CacheId { get; set; }

		public override void Prepare(global::Models.Navigation.LegacyNavigationModel parameter)
		{
			StartUrl = parameter.Get("url")!;
			CacheId = parameter.Get("cacheId", c => c.SafeToGuid());
		}
	}
}
