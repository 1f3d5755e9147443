/*
 * Lets a titled list of favorites be used as a LINQ grouping, with Title as the group key and
 * enumeration going through Favorites.
 */
using LannoDor.Core.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.ViewModels.Browse
{
    public partial class GroupedFavoriteItemViewModel : IGrouping<string, FavoriteItemViewModel>
    {
        public GroupedFavoriteItemViewModel(string title, IList<FavoriteItemViewModel> favorites)
        {
            Title = title;
            Favorites = new ObservableList<FavoriteItemViewModel>(favorites);
        }

        public ObservableList<FavoriteItemViewModel> Favorites { get; set; }

        public IEnumerator<FavoriteItemViewModel> GetEnumerator()
        {
            return Favorites.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public string Title { get; set; }

        /// <summary>
        /// Key is read from Title each time, so changing Title also changes the grouping key.
        /// </summary>
        public string Key => Title;
    }
}
