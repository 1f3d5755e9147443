/*
 * A table section that holds items as untyped objects and can replace, add to, remove from or
 * clear them.
 */
using System.Collections;
using System.Collections.Generic;

namespace LannoDor.Core.Helpers
{
	public interface ITableViewSection
	{
		List<object> ItemSource { get; set; }
		void SetItemSource(IEnumerable value);
		void AddItems(IEnumerable value);
		void DeleteItems(IEnumerable value);
		void ClearItems();
	}
}
