/*
 * Holds a color picker's state as hue, saturation and brightness fields plus a preview color and
 * hex text, and keeps all three in step. Edits from the wheel, the sliders or the hex field each
 * go through SetHsv or ApplyColor, which rewrite the fields, rebuild PreviewColor and raise change
 * notifications for every derived property. UseColorCommand passes PreviewColor to the supplied
 * callback and is enabled only while the hex text parses.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Core.Models;
using LannoDor.Client.Entities.Annotations;

#nullable enable

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class CustomColorViewModel : MvxNotifyPropertyChanged
{
    /// <summary>
    /// The Saturation and Brightness setters drop changes smaller than this, so tiny changes raise
    /// no recalculation or notifications.
    /// </summary>
    private const double ChannelEpsilon = 0.00196078431372549;
    /// <summary>
    /// Smallest hue change, measured around the circle in degrees, that the Hue setter accepts.
    /// </summary>
    private const double HueEpsilon = 0.11764705882352941;
    /// <summary>
    /// Both callbacks are optional; a null one turns the matching command into a no-op.
    /// </summary>
    private readonly Func<Color, Task>? _onUseColor;
    private readonly Action? _onCancel;
    private double _hue;
    private double _saturation;
    private double _brightness;
    /// <summary>
    /// Assigned in the constructor through ApplyColor, so it is set once construction finishes.
    /// </summary>
    private Color _previewColor = null!;
    private string? _hexText;
    /// <summary>
    /// Starts true; only an unparseable HexText clears it, and any later successful edit sets it
    /// again.
    /// </summary>
    private bool _isHexValid = true;

    public CustomColorViewModel(Color initialColor, Func<Color, Task>? onUseColor, Action? onCancel)
    {
        _onUseColor = onUseColor;
        _onCancel = onCancel;

        // CanExecute follows IsHexValid, whose setter raises CanExecuteChanged; a null callback
        // yields a completed task.
        UseColorCommand = new MvxAsyncCommand(() => _onUseColor?.Invoke(PreviewColor) ?? Task.CompletedTask, () => IsHexValid);
        CancelCommand = new MvxCommand(() => _onCancel?.Invoke());
        // A null initial color falls back to hue 0, saturation 1, brightness 1, and the hex text
        // is filled in from the start.
        ApplyColor(initialColor ?? ColorWheel.FromHsv(new HsvColor(0, 1, 1)), updateHexText: true);
    }

    public IMvxAsyncCommand UseColorCommand { get; }

    public IMvxCommand CancelCommand { get; }

    public double Hue
    {
        get => _hue;
        set
        {
            // Compares around the circle, so values near 0 and 360 count as close: a normalized
            // 359.95 against a stored 0.05 gives delta 359.9, circular delta 0.1, which is below
            // HueEpsilon, so the set is ignored. SetHsv receives the raw value and normalizes it
            // again.
            var normalized = ColorWheel.NormalizeHue(value);
            var delta = Math.Abs(normalized - _hue);
            var circularDelta = Math.Min(delta, 360.0 - delta);
            if (circularDelta < HueEpsilon) return;
            SetHsv(value, _saturation, _brightness);
        }
    }

    public double Saturation
    {
        get => _saturation;
        set
        {
            if (Math.Abs(value - _saturation) < ChannelEpsilon) return;
            SetHsv(_hue, value, _brightness);
        }
    }

    public double Brightness
    {
        get => _brightness;
        set
        {
            if (Math.Abs(value - _brightness) < ChannelEpsilon) return;
            SetHsv(_hue, _saturation, value);
        }
    }

    /// <summary>
    /// Both wheel coordinates are recomputed from hue and saturation on every read, which is why
    /// RaiseHsvChanged notifies them.
    /// </summary>
    public double WheelX => ColorWheel.ToWheelPoint(_hue, _saturation).X;

    public double WheelY => ColorWheel.ToWheelPoint(_hue, _saturation).Y;

    public Color PreviewColor
    {
        get => _previewColor;
        private set => SetProperty(ref _previewColor, value);
    }

    /// <summary>
    /// Preview at brightness 1, whatever the current Brightness is.
    /// </summary>
    public Color FullBrightnessColor => ColorWheel.FromHsv(new HsvColor(_hue, _saturation, 1));

    public string? HexText
    {
        get => _hexText;
        set
        {
            // SetProperty returns false for unchanged text, so setting the same string again
            // neither re-parses nor re-applies it.
            if (!SetProperty(ref _hexText, value)) return;
            if (ColorWheel.TryParseHex(value, out var color))
            {
                // Passing false leaves the typed text as entered instead of replacing it with the
                // ToHex form.
                ApplyColor(color, updateHexText: false);
                IsHexValid = true;
                return;
            }

            // On a failed parse the HSV fields and PreviewColor keep their last valid values; only
            // the command is disabled.
            IsHexValid = false;
        }
    }

    public bool IsHexValid
    {
        get => _isHexValid;
        private set
        {
            if (!SetProperty(ref _isHexValid, value)) return;
            UseColorCommand.RaiseCanExecuteChanged();
        }
    }

    public void SetWheelPoint(double x, double y)
    {
        // Turns the wheel point into hue and saturation and keeps the current brightness.
        var (h, s) = ColorWheel.FromWheelPoint(new WheelPoint(x, y));
        SetHsv(h, s, _brightness);
    }

    private void SetHsv(double hue, double saturation, double brightness)
    {
        _hue = ColorWheel.NormalizeHue(hue);
        // Clamped to 0..1, so 1.3 becomes 1 and -0.2 becomes 0.
        _saturation = Math.Max(0, Math.Min(1, saturation));
        _brightness = Math.Max(0, Math.Min(1, brightness));

        PreviewColor = ColorWheel.FromHsv(new HsvColor(_hue, _saturation, _brightness));
        // Goes through SetHexText rather than the HexText setter, so the generated text is not
        // parsed back through ApplyColor.
        SetHexText(PreviewColor.ToHex());
        // Any HSV edit produces a valid color, so an earlier invalid hex entry is overwritten and
        // the command is enabled again.
        IsHexValid = true;

        RaiseHsvChanged();
    }

    private void ApplyColor(Color color, bool updateHexText)
    {
        var hsv = ColorWheel.ToHsv(color);

        // Achromatic colors have no real hue/saturation; keep the last picker position
        // so the wheel doesn't jump back to red when brightness reaches zero.
        if (hsv.Brightness > 0)
        {
            if (hsv.Saturation > 0)
            {
                _hue = hsv.Hue;
            }

            _saturation = hsv.Saturation;
        }

        _brightness = hsv.Brightness;
        // Built from the input's RGB channels rather than from the converted HSV, so a parsed hex
        // color is not rounded through HSV.
        PreviewColor = new Color(color.R, color.G, color.B);

        if (updateHexText)
        {
            SetHexText(PreviewColor.ToHex());
        }

        RaiseHsvChanged();
    }

    private void SetHexText(string hex)
    {
        // Raises HexText only when the text actually differs.
        if (_hexText == hex) return;
        _hexText = hex;
        RaisePropertyChanged(nameof(HexText));
    }

    private void RaiseHsvChanged()
    {
        // Raised unconditionally; WheelX, WheelY and FullBrightnessColor have no backing fields
        // and are derived from the HSV fields.
        RaisePropertyChanged(nameof(Hue));
        RaisePropertyChanged(nameof(Saturation));
        RaisePropertyChanged(nameof(Brightness));
        RaisePropertyChanged(nameof(WheelX));
        RaisePropertyChanged(nameof(WheelY));
        RaisePropertyChanged(nameof(FullBrightnessColor));
    }
}
