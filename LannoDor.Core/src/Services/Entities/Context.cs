/*
 * Identifies a browsing location by context type, project, and optional folder and favorite ids.
 * Two contexts are equal when all four values match, and the hash XORs the same four values, so
 * equal contexts hash alike.
 */
using System;

namespace LannoDor.Core.Services.Entities
{
	public class Context
	{
		public ContextType ContextType { get; set; }
		public Guid ProjectId { get; set; }
		public Guid? FolderId { get; set; }
		public Guid? FavoriteId { get; set; }

		public bool IsFiles => ContextType == ContextType.Files;

		public bool IsFavorites => ContextType == ContextType.Favorites;

		public override bool Equals(object obj)
		{
			return obj is Context db
				&& this.ContextType == db.ContextType
				&& this.ProjectId == db.ProjectId
				&& this.FolderId == db.FolderId
				&& this.FavoriteId == db.FavoriteId;
		}

		public override int GetHashCode() => ContextType.GetHashCode() ^ ProjectId.GetHashCode() ^ FolderId.GetHashCode() ^ FavoriteId.GetHashCode();
	}
}
