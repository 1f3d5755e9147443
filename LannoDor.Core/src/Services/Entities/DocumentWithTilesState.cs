/*
 * Mutable document record with tile-cache and download flags, an optional root id and favorite
 * ids.
 */
using System;
using System.Collections.Generic;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Services.Entities
{
	public class DocumentWithTilesState
	{
		public Document Document { get; set; }
		public bool IsTileCached { get; set; }
		public bool IsDownloaded { get; set; }
		public Guid? RootId { get; set; }
		public IEnumerable<Guid> Favorites { get; set; }
	}
}
