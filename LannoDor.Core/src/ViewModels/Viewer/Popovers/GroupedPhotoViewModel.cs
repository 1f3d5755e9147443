/*
 * Wraps a titled list of selectable photos in a new ObservableList and exposes it as an IGrouping
 * keyed by the title, so grouped lists can show sections; enumeration goes over Photos, and Key
 * follows any later change of Title.
 */
using System.Collections.Generic;
using System.Linq;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class GroupedPhotoViewModel : IGrouping<string, SelectablePhotoViewModel>
{
    public GroupedPhotoViewModel(string title, IList<SelectablePhotoViewModel> photos)
    {
        Title = title;
        Photos = new ObservableList<SelectablePhotoViewModel>(photos);
    }

    public ObservableList<SelectablePhotoViewModel> Photos { get; set; }

    public IEnumerator<SelectablePhotoViewModel> GetEnumerator()
    {
        return Photos.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
        
    public string Title { get; set; }

    public string Key => Title;
}
