/*
 * Backs the text-annotation accessory panel. Each bound property mirrors a field of the current
 * annotation, and setting one writes the value into the annotation. For an existing annotation it
 * also sends a before/after snapshot to the annotation service. InitAccessory and Refresh copy the
 * annotation's values into the properties. For a new annotation, defaults are loaded from account
 * settings when the panel opens and saved back when it closes, using separate keys for Text and
 * for every other annotation type.
 */
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Annotations
{
    public class TextAccessoryViewModel : BaseTextAccessoryViewModel
    {
        public const float SmallFont = 32F;
        /// <summary>
        /// RegularFont is the font size a new annotation gets when no setting is stored.
        /// </summary>
        public const float RegularFont = 64F;
        public const float LargeFont = 128F;

        private string _text;
        private string _description;
        private bool _hasBackground;
        private float _fontSize;
        private bool _showBorder;
        private bool _showDescription;
        /// <summary>
        /// One id per view-model instance; prefixing it to a field name gives one key shared by all
        /// Text or all Description edits made in this panel.
        /// </summary>
        private readonly Guid _session = Guid.NewGuid();

        /// <summary>
        /// Yields 121 sizes from 8 to 128 in steps of one: index 0 maps to 8 and index 120 to 128.
        /// The array only drives Select.
        /// </summary>
        public IEnumerable<float> FontSizes => new float[121]
                                                    .Select((i, index) => (float)(index + 8));

        public TextAccessoryViewModel(
            IAnnotationService annotationService,
            IAnnotationManager annotationManager)
            : base(annotationService, annotationManager)
        {
        }

        #region Properties and Commands

        public string Text
        {
            get => _text;
            set
            {
                // Unlike the other setters, Text allows a null Annotation and records the edit
                // whenever the annotation's text differs, even if SetProperty saw no change.
                var vm = Annotation;
                SetProperty(ref _text, value);
                if (vm is not null &&
                    vm.Text != _text)
                {
                    // The snapshot must be taken before the annotation is changed, or the recorded
                    // change would have identical before and after values.
                    var before = vm.ToAnnotation();
                    vm.Text = _text;
                    RecordEdit(before, nameof(Text));
                }
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                // The second check skips the write-back, redraw and recorded edit when the value
                // came from the annotation itself, as in InitAccessory or Refresh.
                if (SetProperty(ref _description, value) &&
                    Annotation.TextInfo.Description != _description)
                {
                    var annotation = Annotation.ToAnnotation();
                    Annotation.TextInfo.Description = _description;
                    // Description and background edits are redrawn through the annotation manager;
                    // font size and border edits are not redrawn here.
                    AnnotationManager.Draw(Annotation.Id, Annotation.AnnotationManagerContextId);
                    RecordEdit(annotation, nameof(Description));
                }
            }
        }

        public bool HasBackground
        {
            get => _hasBackground;
            set
            {
                if (SetProperty(ref _hasBackground, value) &&
                    Annotation.TextInfo.HasBackground != _hasBackground)
                {
                    var annotation = Annotation.ToAnnotation();
                    Annotation.TextInfo.HasBackground = _hasBackground;
                    AnnotationManager.Draw(Annotation.Id, Annotation.AnnotationManagerContextId);
                    RecordEdit(annotation);
                }
            }
        }

        public float FontSize
        {
            get => _fontSize;
            set
            {
                if (SetProperty(ref _fontSize, value) &&
                    Annotation.FontSize != _fontSize)
                {
                    var annotation = Annotation.ToAnnotation();
                    Annotation.FontSize = _fontSize;
                    RecordEdit(annotation);
                }
            }
        }

        public bool ShowBorder
        {
            get => _showBorder;
            set
            {
                if (SetProperty(ref _showBorder, value) &&
                    Annotation.ShowBorder != _showBorder)
                {
                    var annotation = Annotation.ToAnnotation();
                    Annotation.ShowBorder = _showBorder;
                    RecordEdit(annotation);

                    // Copies the annotation's background flag into the property after the border
                    // edit. Because the value comes from the annotation, the HasBackground
                    // setter's second check finds no difference and records nothing more.
                    HasBackground = Annotation.TextInfo?.HasBackground ?? false;
                }
            }
        }

        public bool ShowDescription
        {
            get => _showDescription;
            set
            {
                // A view-only toggle: it is not stored on the annotation and records no edit.
                SetProperty(ref _showDescription, value);
            }
        }

        private ICommand _toggleShowBorder;
        /// <summary>
        /// Each command is created on first access and cached in its backing field.
        /// </summary>
        public ICommand ToggleShowBorder =>
            _toggleShowBorder ?? (_toggleShowBorder = new MvxCommand(() =>
            {
                ShowBorder = !ShowBorder;
            }));

        private ICommand _toggleDescription;
        public ICommand ToggleDescription =>
            _toggleDescription ?? (_toggleDescription = new MvxCommand(() =>
            {
                ShowDescription = !ShowDescription;
            }));

        private ICommand _toggleBackground;
        public ICommand ToggleBackground =>
            _toggleBackground ?? (_toggleBackground = new MvxCommand(() =>
            {
                HasBackground = !HasBackground;
            }));

        private ICommand _changeFontSize;
        public ICommand ChangeFontSize =>
            _changeFontSize ??
            (_changeFontSize = new MvxCommand<float>(fontSize =>
            {
                FontSize = fontSize;
            }));

        #endregion Properties and Commands

        #region Setters and Getters

        public override void InitAccessory()
        {
            base.InitAccessory();

            // A new annotation takes its style from stored settings, loaded without awaiting, so
            // its properties update after this method returns. For an existing annotation the
            // values are copied in, and the setters' difference checks keep these assignments from
            // recording edits.
            if (IsNewAnnotation)
            {
                LoadNewAnnotationSettings().FireAndForget();
            }
            else
            {
                Text = Annotation.Text;
                Description = Annotation.TextInfo?.Description;
                FontSize = Annotation.FontSize;
                ShowBorder = Annotation.ShowBorder;
                // The description is shown only when it has non-whitespace text.
                ShowDescription = !string.IsNullOrWhiteSpace(Annotation.TextInfo?.Description);
                HasBackground = Annotation.TextInfo?.HasBackground ?? false;
            }
        }

        public override void Refresh()
        {
            if (Annotation == null)
            {
                return;
            }

            Text = Annotation.Text;
            Description = Annotation.TextInfo?.Description;
            FontSize = Annotation.FontSize;
            ShowBorder = Annotation.ShowBorder;
            HasBackground = Annotation.TextInfo?.HasBackground ?? false;
            // Once shown, the description stays shown across refreshes; a refresh turns it on when
            // the description has text.
            ShowDescription = ShowDescription || !string.IsNullOrWhiteSpace(Description);
        }

        private void RecordEdit(Client.Entities.Annotation before, string typedField = null)
        {
            // New annotations record no edits; only changes to existing annotations are reported.
            if (IsNewAnnotation) return;
            // A Text edit gets the key "{session}:Text". HasBackground, FontSize and ShowBorder
            // pass no field, so their key is null.
            string key = typedField is null ? null : $"{_session}:{typedField}";
            var change = new AnnotationPropertyChange(
                AnnotationProperty.Text,
                new[] { before },
                new[] { Annotation.ToAnnotation() },
                key);
            _annotationService.NotifyAnnotationPropertiesChanged(change);
        }

        public override void AccessoryClosed()
        {
            base.AccessoryClosed();

            // Saving on close is not awaited, so the stored defaults follow the last values chosen
            // for a new annotation.
            if (IsNewAnnotation)
            {
                SaveNewAnnotationSettings().FireAndForget();
            }
        }

        private async Task LoadNewAnnotationSettings()
        {
            var annotationType = Annotation.AnnotationType;

            // Text annotations use the TextAnnotation keys, and any other type uses the
            // ArrowTextAnnotation keys.
            var fontSizeSettingKey = annotationType == Client.Entities.Annotations.AnnotationType.Text ? "TextAnnotationFontSizeSettingKey" : "ArrowTextAnnotationFontSizeSettingKey";
            var showBorderSettingKey = annotationType == Client.Entities.Annotations.AnnotationType.Text ? "TextAnnotationBorderSettingKey" : "ArrowTextAnnotationBorderSettingKey";
            var hasBackgroundSettingKey = annotationType == Client.Entities.Annotations.AnnotationType.Text ? "TextAnnotationBackgroundSettingKey" : "ArrowTextAnnotationBackgroundSettingKey";

            var fontSize = await AccountService
                                        .GetSetting(fontSizeSettingKey, RegularFont);
            // The border defaults to on for every type except Text.
            var fontShowBorder = await AccountService
                                        .GetSetting(showBorderSettingKey, annotationType != Client.Entities.Annotations.AnnotationType.Text);
            var fontHasBackground = await AccountService
                                        .GetSetting(hasBackgroundSettingKey, false);

            // These assignments go through the setters, so they also write the values onto the new
            // annotation, without recording an edit.
            FontSize = fontSize;
            ShowBorder = fontShowBorder;
            HasBackground = fontHasBackground;
        }

        private async Task SaveNewAnnotationSettings()
        {
            var annotationType = Annotation.AnnotationType;

            var fontSizeSettingKey = annotationType == Client.Entities.Annotations.AnnotationType.Text ? "TextAnnotationFontSizeSettingKey" : "ArrowTextAnnotationFontSizeSettingKey";
            var showBorderSettingKey = annotationType == Client.Entities.Annotations.AnnotationType.Text ? "TextAnnotationBorderSettingKey" : "ArrowTextAnnotationBorderSettingKey";
            var hasBackgroundSettingKey = annotationType == Client.Entities.Annotations.AnnotationType.Text ? "TextAnnotationBackgroundSettingKey" : "ArrowTextAnnotationBackgroundSettingKey";

            // Values are stored as strings in the user database.
            await AccountService.SetSetting(fontSizeSettingKey, FontSize.ToString());
            // bool.ToString writes the flags as "True" or "False".
            await AccountService.SetSetting(showBorderSettingKey, ShowBorder.ToString());
            await AccountService.SetSetting(hasBackgroundSettingKey, HasBackground.ToString());
        }

        #endregion Setters and Getters
    }
}
