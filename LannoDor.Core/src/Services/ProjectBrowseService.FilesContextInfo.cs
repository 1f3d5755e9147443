/*
 * Builds the header text shown above the online file list. With multiselection on, it shows the
 * selected count and publishes whether any item is selected. With an active keyword search, it
 * defers to UpdateContextInfoForSearch. Otherwise it names the selected versions, tags or
 * annotations, in that priority, or shows the localized current set, while holding the version and
 * tag locks as it reads the selections.
 */
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json.Linq;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Settings;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Point = System.Drawing.Point;
using LannoDor.Core.ViewModels;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService
    : IProjectBrowseService
{
    private async Task UpdateContextInfoForFiles()
    {
      var isActive = await _multiSelectionActivated.Take(1);

      if (isActive == true)
      {
        var nbItems = _items.Count(x => x.Selected == true);
        await SetNewContextInfo(string.Format(LocalizePlural("multiselection_x_item_selected", nbItems), nbItems));
        _anyItemSelected.OnNext(nbItems > 0);
      }
      else
      {
        var searchActive = await HasActiveKeywordSearch();

        if (searchActive == false)
        {
          try
          {
            // The locks are taken in version-then-tag order, and both are released in the finally
            // block even when a branch throws.
            await _versionLock.WaitAsync();
            await _tagLock.WaitAsync();

            if (!(_versions.Any(x => x.Selected)
                  || _tags.Any(x => x.Selected)
                  || _annotations.Any(a => a.Selected)))
            {
              // No icon is passed when no filter is selected.
              await SetNewContextInfo(Localize("current_set"));
            }
            else if (_versions.Any(x => x.Selected))
            {
              // Aggregate without a seed needs at least one element, which the Any check
              // guarantees; for example, selected v1 and v2 give "v1, v2". Selected tags or
              // annotations are ignored while any version is selected.
              var versionSet = _versions.Where(x => x.Selected)
                                        .Select(x => x.VersionName)
                                        .Aggregate((i, j) => i + ", " + j);

              await SetNewContextInfo(versionSet, iconName: "icon_versionname_header");
            }
            else if (_tags.Any(t => t.Selected))
            {
              var tagSet = _tags.Where(x => x.Selected)
                              .Select(x => x.TagName)
                              .Aggregate((i, j) => i + ", " + j);
              await SetNewContextInfo(tagSet, iconName: "icon_tags_header");
            }
            else
            {
              // This branch is reached only when an annotation is selected, since the first test
              // ruled out having no selection at all.
              var annotationSet = _annotations.Where(a => a.Selected)
                                 .Select(a => a.Name)
                                 .Aggregate((i, j) => i + ", " + j);

              await SetNewContextInfo(annotationSet, iconName: "icon_annotation_header");
            }
          }
          finally
          {
            _versionLock.Release();
            _tagLock.Release();
          }
        }
        else
        {
          await UpdateContextInfoForSearch();
        }
      }
    }

}
