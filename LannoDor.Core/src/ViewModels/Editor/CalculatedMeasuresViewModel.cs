/*
 * Holds six measured quantities as Unit values, each paired with a read-only flag that says
 * whether it has a positive value. Each setter raises a change for its own property and then for
 * the matching flag, but only when SetProperty reports that the stored value really changed.
 * Because the class is abstract, subclasses decide when these values are assigned.
 */
using System.ComponentModel;

using MvvmCross.ViewModels;
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.ViewModels.Editor;

public abstract class CalculatedMeasuresViewModel : MvxNotifyPropertyChanged
{
    /// <summary>
    /// The comparison is lifted over null, so a missing unit gives false, and so does an
    /// AbsoluteValue of zero.
    /// </summary>
    public bool HasPerimeter => Perimeter?.AbsoluteValue > 0;
    public bool HasArea => Area?.AbsoluteValue > 0;
    public bool HasSurface => Surface?.AbsoluteValue > 0;
    public bool HasSurfaceAndFloor => SurfaceAndFloor?.AbsoluteValue > 0;
    public bool HasSurfaceTotal => SurfaceTotal?.AbsoluteValue > 0;
    public bool HasVolume => Volume?.AbsoluteValue > 0;

    private Unit _perimeter;

    public Unit Perimeter
    {
        get => _perimeter;
        set
        {
            // The flag is computed, so nothing notifies for it automatically; it is raised here by
            // hand, and only after an actual change.
            if (SetProperty(ref _perimeter, value))
                RaisePropertyChanged(nameof(HasPerimeter));
        }
    }

    private Unit _area;

    public Unit Area
    {
        get => _area;
        set
        {
            if (SetProperty(ref _area, value))
                RaisePropertyChanged(nameof(HasArea));
        }
    }

    private Unit _surface;

    public Unit Surface
    {
        get => _surface;
        set
        {
            if (SetProperty(ref _surface, value))
                RaisePropertyChanged(nameof(HasSurface));
        }
    }

    private Unit _surfaceAndFloor;

    public Unit SurfaceAndFloor
    {
        get => _surfaceAndFloor;
        set
        {
            if (SetProperty(ref _surfaceAndFloor, value))
                RaisePropertyChanged(nameof(HasSurfaceAndFloor));
        }
    }

    private Unit _surfaceTotal;

    public Unit SurfaceTotal
    {
        get => _surfaceTotal;
        set
        {
            if (SetProperty(ref _surfaceTotal, value))
                RaisePropertyChanged(nameof(HasSurfaceTotal));
        }
    }

    private Unit _volume;

    public Unit Volume
    {
        get => _volume;
        set
        {
            if (SetProperty(ref _volume, value))
                RaisePropertyChanged(nameof(HasVolume));
        }
    }
}
