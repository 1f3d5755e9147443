/*
 * Builds a legend for one takeoff layer within one viewport. Prepare reads the layer and viewport
 * ids. After the base initialization, Initialize finds the matching SmartPath layer among the
 * annotation service's layers and turns its visible geometries in that viewport into one row per
 * takeoff template, with the quantities summed.
 */
using MvvmCross;

using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.SmartPath;
using LannoDor.Core.ViewModels.Annotations;

using System;
using System.Linq;
using System.Threading.Tasks;

using Models.Navigation;

namespace LannoDor.Core.ViewModels.Viewer;

public class EstimateLegendPopupViewModel : BaseClosablePopupViewModel
{
    private Guid _takeoffSnapshotId;
    private Guid _viewportId;
    private readonly IAnnotationService _annotationService;

    public string Title { get; private set; }

    /// <summary>
    /// The takeoff snapshot id also identifies the layer this legend belongs to.
    /// </summary>
    public override string Context => _takeoffSnapshotId.ToString();

    public ObservableList<EstimateLegendItem> Items { get; } = new();

    public EstimateLegendPopupViewModel(IAnnotationService annotationService)
    {
        _annotationService = annotationService;
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // SafeToGuid is used so a missing or malformed parameter still yields a
        // value.
        _takeoffSnapshotId = parameter.Get("takeoffSnapshotId", id => id.SafeToGuid());
        _viewportId = parameter.Get("viewportId", id => id.SafeToGuid());
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        LoadItems();
    }

    private void LoadItems()
    {
        var layer = _annotationService.AllLayers
            .OfType<SmartPathLayerViewModel>()
            .FirstOrDefault(l => l.Id == _takeoffSnapshotId);

        // With no matching layer, Title and Items are left as they were.
        if (layer is null)
        {
            return;
        }

        Title = LocalizeFormat("takeoff_legend_title", layer.Name);

        // For example, visible geometries in this viewport of template A with 2.5 and 4 and of
        // template B with 1 give two rows, A with 6.5 and B with 1. Name, symbol, colors and unit
        // come from the first geometry in each group. Hidden geometries and geometries in other
        // viewports are left out.
        var rows = layer.SmartPathGeometries
            .Where(g => g.IsVisible && g.ViewportId == _viewportId)
            .Select(g => g.SmartPathGeometry)
            .GroupBy(g => g.TakeoffTemplateId)
            .Select(g =>
            {
                var first = g.First();
                return new EstimateLegendItem
                {
                    TakeoffTemplateId = first.TakeoffTemplateId,
                    TakeoffTemplateName = first.TakeoffTemplateName,
                    DrawingToolId = first.DrawingToolId,
                    SymbolTypeUnicode = first.SymbolTypeUnicode,
                    FillColor = first.FillColor,
                    LineColor = first.LineColor,
                    DisplayUnit = first.DisplayUnit,
                    TotalMeasuredQty = g.Sum(item => item.TotalMeasuredQty)
                };
            })
            .OrderBy(g => g.TakeoffTemplateName, StringComparer.InvariantCultureIgnoreCase)
            .ToArray();

        Items.ReplaceAll(rows);
    }
}
