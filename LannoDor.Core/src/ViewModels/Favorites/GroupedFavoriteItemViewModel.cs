/*
 * Pairs a group name with the favorite items shown under it.
 */
using LannoDor.Core.ViewModels.Browse;
using System.Collections.Generic;

namespace LannoDor.Core.ViewModels.Browse
{
    public partial class GroupedFavoriteItemViewModel
    {
        public string Name { get; set; }
        public List<FavoriteItemViewModel> FavoriteItems { get; set; }
    }
}
