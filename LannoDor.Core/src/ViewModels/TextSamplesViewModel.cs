/*
 * Declares a view model with an empty constructor that adds nothing to its base.
 */
using System.Reactive.Linq;
using Extensions;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.ViewModels
{
    public class TextSamplesViewModel : BaseViewModel
    {
        public TextSamplesViewModel()
        {
            
        }
    }
}
