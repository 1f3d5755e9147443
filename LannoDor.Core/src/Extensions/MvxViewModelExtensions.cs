/*
 * Hands a caller view model to a view model that implements IHasCallingViewModel<>, finding that
 * interface on its runtime type and setting CallingViewModel through reflection.
 */
using System.Reflection;
using MvvmCross.ViewModels;
using LannoDor.Core.ViewModels;

namespace LannoDor.Core.Extensions;

public static class MvxViewModelExtensions
{
    public static void TrySetCallingViewModel(this IMvxViewModel viewModel, MvxViewModel caller)
    {
        Type genericInterface = viewModel?
            .GetType()
            .GetInterfaces()
            ?.FirstOrDefault(x => x.GetTypeInfo().IsGenericType && x.GetGenericTypeDefinition() == typeof(IHasCallingViewModel<>));
        // A null view model, a null caller or no matching interface leaves everything unchanged.
        if (genericInterface is not null && caller is not null)
        {
            genericInterface
                .GetProperty(nameof(IHasCallingViewModel<MvxViewModel>.CallingViewModel))
                !.SetValue(viewModel, caller);
        }
    }
}
