// Replaces MvvmCross for this project: an object that raises PropertyChanged.
using System.ComponentModel;

namespace MvvmCross.ViewModels
{
    public interface IMvxNotifyPropertyChanged : INotifyPropertyChanged
    {
    }
}
