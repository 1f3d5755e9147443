/*
 * A tag with a settable id and text that raises property-change notifications through MvvmCross.
 */
using MvvmCross.ViewModels;

namespace LannoDor.Core.Interfaces;

public interface ITag : IMvxNotifyPropertyChanged
{
	Guid Id { get; set; }

	string Text { get; set; }
}
