/*
 * Holds one titled group of selectable file view models for grouped lists. It implements IGrouping
 * with Title as the key, and enumerating the group walks Files, an ObservableList built from the
 * list passed in.
 */
using System.Collections.Generic;
using System.Linq;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Shared;
using File = LannoDor.Client.Entities.Shared.File;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels;

public class GroupedFileViewModel<T> : IGrouping<string, BaseSelectableFileViewModel<T>>
    where T : File
{
    public GroupedFileViewModel(string title, IList<BaseSelectableFileViewModel<T>> files)
    {
        Title = title;
        Files = new ObservableList<BaseSelectableFileViewModel<T>>(files);
    }

    public ObservableList<BaseSelectableFileViewModel<T>> Files { get; }

    public IEnumerator<BaseSelectableFileViewModel<T>> GetEnumerator()
    {
        return Files.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public string Title { get; }

    public string Key => Title;
}
