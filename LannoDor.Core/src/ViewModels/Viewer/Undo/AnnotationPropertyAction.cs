using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Helpers;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.ViewModels.Viewer.Undo
{
    /// <summary>
    /// Applies one property to a set of annotations. Undo/redo is the same screen-update code as the
    /// edit: only the value to write differs, so this reuses the annotation service edit methods.
    /// Used by the measure group edit, so undoing a group change - a layer move included - runs the same
    /// code as doing it.
    /// </summary>
    public class AnnotationPropertyAction : IUndoableAction
    {
        private readonly IAnnotationService _annotationService;
        private readonly AnnotationProperty _property;
        private readonly Annotation[] _before;

        private Annotation[] _after;

        public AnnotationPropertyAction(IAnnotationService annotationService, AnnotationPropertyChange change)
        {
            _annotationService = annotationService;
            _property = change.Property;
            _before = change.Before;
            _after = change.After;
        }

        public IReadOnlyCollection<AnnotationType> AnnotationTypes => _before.Select(a => a.AnnotationType).ToArray();

        public Task<bool> Undo() => Apply(_before);
        public Task<bool> Redo() => Apply(_after);

        /// <summary>
        /// A repeated change of the same property - holding an arrow down - extends this entry instead of
        /// adding one: the entry keeps the oldest value to return to and takes the newest as its target.
        /// </summary>
        public bool TryMerge(AnnotationPropertyChange change)
        {
            if (change.Property != _property) return false;
            // Merging needs the same annotations in the same order; a different selection, or the
            // same figures listed in another order, starts a new entry.
            if (!change.After.Select(a => a.Id).SequenceEqual(_after.Select(a => a.Id))) return false;
            // Only the target moves on: _before still holds the values from before the first
            // change in the run, so one undo goes back over the whole run.
            _after = change.After;
            return true;
        }

        /// <summary>
        /// Whether the change applied to any of the annotations. A selection whose style is already what
        /// the style button set has nothing to undo.
        /// </summary>
        public static bool HasChanges(AnnotationPropertyChange change)
        {
            // Ids are matched between the two arrays, so an annotation present on one side only
            // counts as unchanged. An empty Before gives false.
            return change.Before.Any(before => change.After.Any(after => after.Id == before.Id && Differs(change.Property, before, after)));
        }

        /// <summary>
        /// Whether the property differs between the Before and After states of one annotation.
        /// </summary>
        private static bool Differs(AnnotationProperty property, Annotation before, Annotation after)
        {
            switch (property)
            {
                case AnnotationProperty.Color:
                    return before.Color != after.Color;
                case AnnotationProperty.Fill:
                    // Fill lives in the serialized Data string, so any change to that string
                    // counts, not just the fill flag.
                    return before.Data != after.Data;
                case AnnotationProperty.Closed:
                    return before.IsClosed != after.IsClosed;
                case AnnotationProperty.Text:
                    return before.Text != after.Text || before.FontSize != after.FontSize || before.ShowBorder != after.ShowBorder
                        || before.Data != after.Data;
                case AnnotationProperty.MeasureGroup:
                    return before.GroupId != after.GroupId || before.LayerId != after.LayerId || before.Color != after.Color;
                case AnnotationProperty.Size:
                    return before.Path != after.Path || before.FontSize != after.FontSize;
                case AnnotationProperty.LineStyle:
                    // A missing line style compares as the default value, so null and the default
                    // are treated as equal.
                    return before.LineStyle.GetValueOrDefault() != after.LineStyle.GetValueOrDefault();
                default:
                    return false;
            }
        }

        private async Task<bool> Apply(Annotation[] snapshots)
        {
            // Rows are read again from storage because a snapshot may be stale; inactive (removed)
            // rows are skipped, so undoing over a deleted figure does nothing.
            var stored = await _annotationService.GetAnnotations(snapshots.Select(s => s.Id).ToArray());
            // A group string can only be set on an annotation living in an active layer; a snapshot's
            // layer may have been deleted since.
            var activeLayerIds = _property == AnnotationProperty.MeasureGroup
                ? await _annotationService.GetActiveLayerIds(snapshots.Select(s => s.LayerId))
                : new HashSet<Guid>();

            var applied = new List<AnnotationViewModel>();
            var toSave = new List<Annotation>();

            // Only the stored rows are walked, so a snapshot id with no row is ignored.
            foreach (var row in stored.Where(a => a.IsActive))
            {
                // First cannot fail here, since every row was fetched by a snapshot id.
                var snapshot = snapshots.First(s => s.Id == row.Id);
                var annotation = _annotationService.FindAnnotation(row.Id);

                if (annotation == null)
                {
                    // Only in the database: copy the value into the row.
                    if (CopyTo(row, snapshot, activeLayerIds))
                    {
                        toSave.Add(row);
                    }
                    continue;
                }

                if (ApplyTo(annotation, snapshot))
                {
                    applied.Add(annotation);
                    toSave.Add(annotation.ToAnnotation());
                }
            }

            // Nothing written means the undo made no visible change; false lets the caller know,
            // and nothing is redrawn or saved.
            if (!toSave.Any())
            {
                return false;
            }

            // Text, size and line style change the figure's shape on screen, so those properties
            // pass true for the fuller redraw.
            _annotationService.RedrawAnnotations(applied, _property == AnnotationProperty.Text || _property == AnnotationProperty.Size || _property == AnnotationProperty.LineStyle);
            if (RestoredTheOnlySelectedStyle(applied))
            {
                _annotationService.RefreshSelectedAnnotations();
            }

            if (_property == AnnotationProperty.Text && applied.Any(a => a.Id == _annotationService.CurrentAnnotationInAccessory?.Id))
            {
                // Redo can put back the note whose editor is open.
                _annotationService.TextAccessory?.Refresh();
            }

            // Both loaded and database-only annotations are saved here in one call, after the
            // screen is updated; they are not synced up.
            await _annotationService.AddOrUpdate(toSave.ToArray(), skipSyncUp: true);
            return true;
        }

        /// <summary>
        /// Restoring the style of the only selected figure changes what the style button shows, which is
        /// read from the selection - so re-read it after the restore.
        /// </summary>
        private bool RestoredTheOnlySelectedStyle(List<AnnotationViewModel> applied)
        {
            if (_property != AnnotationProperty.Color && _property != AnnotationProperty.LineStyle)
            {
                return false;
            }

            var selection = _annotationService.SelectedAnnotations;
            return selection.Length == 1 && applied.Contains(selection[0]);
        }

        private bool ApplyTo(AnnotationViewModel annotation, Annotation snapshot)
        {
            switch (_property)
            {
                case AnnotationProperty.Color:
                    annotation.Color = Color.FromInt(snapshot.Color);
                    return true;

                case AnnotationProperty.Fill:
                    // An empty or unreadable Data gives null, which restores as not filled.
                    annotation.IsFilled = Deserialize<AnnotationInfo>(snapshot.Data)?.IsFilled ?? false;
                    return true;

                case AnnotationProperty.Closed:
                    annotation.IsClosed = snapshot.IsClosed;
                    return true;

                case AnnotationProperty.Text:
                    annotation.Text = snapshot.Text;
                    annotation.FontSize = snapshot.FontSize;
                    annotation.ShowBorder = snapshot.ShowBorder;
                    // An empty Data restores a fresh TextInfo, so stale text settings never stay
                    // on the figure.
                    annotation.TextInfo = Deserialize<TextInfo>(snapshot.Data) ?? new TextInfo();
                    return true;

                case AnnotationProperty.MeasureGroup:
                    return ApplyMeasureGroup(annotation, snapshot);

                case AnnotationProperty.Size:
                    // The figure is unselected before its strokes are swapped, so no selection
                    // outline stays sized to the old shape.
                    _annotationService.UnselectAnnotation(annotation);
                    annotation.Strokes = Deserialize<Stroke[]>(snapshot.Path);
                    annotation.FontSize = snapshot.FontSize;
                    return true;

                case AnnotationProperty.LineStyle:
                    annotation.RestoreStoredLineStyle(RestorableLineStyle(snapshot));
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Moves a measure into the snapshot's layer. Like the edit, a move the annotation service
        /// refuses is skipped; an edit does not save this annotation then, so neither does this redo.
        /// </summary>
        private bool ApplyMeasureGroup(AnnotationViewModel measure, Annotation snapshot)
        {
            // A group that no longer exists cannot be restored, and the measure is left as it is
            // and not saved.
            var group = _annotationService.FindMeasureGroup(snapshot.GroupId)?.AnnotationGroup;
            if (group == null)
            {
                return false;
            }
            // The layer move comes before the group change, so a refused move leaves both group
            // and colour untouched.
            if (measure.LayerId != snapshot.LayerId && !_annotationService.TryPlaceAnnotationInLayer(measure, snapshot.LayerId))
            {
                return false;
            }

            // Read before reassigning, so the group the measure leaves still gets its totals
            // recomputed below; a measure with no group passes null.
            var oldGroupId = measure.Group?.Id;
            measure.Group = group;
            measure.Color = Color.FromInt(snapshot.Color);

            // Keep the source and destination group totals correct.
            _annotationService.UpdateMeasureGroups(null, oldGroupId);
            _annotationService.UpdateMeasureGroups(null, group.Id);
            return true;
        }

        /// <summary>
        /// Copies the snapshot's value into a database annotation that has no loaded copy.
        /// </summary>
        private bool CopyTo(Annotation stored, Annotation snapshot, HashSet<Guid> activeLayerIds)
        {
            switch (_property)
            {
                case AnnotationProperty.Color:
                    stored.Color = snapshot.Color;
                    return true;
                case AnnotationProperty.Fill:
                    stored.Data = snapshot.Data;
                    return true;
                case AnnotationProperty.Closed:
                    stored.IsClosed = snapshot.IsClosed;
                    return true;
                case AnnotationProperty.Text:
                    stored.Text = snapshot.Text;
                    stored.FontSize = snapshot.FontSize;
                    stored.ShowBorder = snapshot.ShowBorder;
                    stored.Data = snapshot.Data;
                    return true;
                case AnnotationProperty.MeasureGroup:
                    // Rows have no service to refuse the move, so the same limits are checked
                    // here: the group must exist and the layer must still be active.
                    if (_annotationService.IsGroupMissing(snapshot) || !activeLayerIds.Contains(snapshot.LayerId))
                    {
                        return false;
                    }
                    stored.GroupId = snapshot.GroupId;
                    stored.LayerId = snapshot.LayerId;
                    stored.Color = snapshot.Color;
                    return true;
                case AnnotationProperty.Size:
                    stored.Path = snapshot.Path;
                    stored.FontSize = snapshot.FontSize;
                    return true;
                case AnnotationProperty.LineStyle:
                    stored.LineStyle = RestorableLineStyle(snapshot);
                    return true;
                default:
                    return false;
            }
        }

        private static int RestorableLineStyle(Annotation snapshot) => snapshot.LineStyle.GetValueOrDefault();

        private static T Deserialize<T>(string data) where T : class => string.IsNullOrEmpty(data) ? null : LannoDorMvxJsonConverter.Deserialize<T>(data);
    }
}
