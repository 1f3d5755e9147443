// Replaces MvvmCross for this project: builds a view model through the IoC container and runs
// the first part of its lifecycle.
using System;
using MvvmCross.Exceptions;
using MvvmCross.Navigation.EventArguments;

namespace MvvmCross.ViewModels
{
    public interface IMvxViewModelLocator
    {
        IMvxViewModel Load(Type viewModelType, IMvxBundle parameterValues, IMvxBundle savedState, IMvxNavigateEventArgs navigationArgs);

        IMvxViewModel<TParameter> Load<TParameter>(Type viewModelType, TParameter param, IMvxBundle parameterValues, IMvxBundle savedState, IMvxNavigateEventArgs navigationArgs);
    }

    public class MvxDefaultViewModelLocator : IMvxViewModelLocator
    {
        /// <summary>
        /// Builds the view model (constructor parameters from the container) and runs its Init(), then Start,
        /// Prepare and starts Initialize; the caller awaits InitializeTask.
        /// </summary>
        public virtual IMvxViewModel Load(Type viewModelType, IMvxBundle parameterValues, IMvxBundle savedState, IMvxNavigateEventArgs navigationArgs)
        {
            var viewModel = Construct(viewModelType);
            viewModel.Start();
            viewModel.Prepare();
            viewModel.InitializeTask = viewModel.Initialize();
            return viewModel;
        }

        /// <summary>
        /// As Load, with Prepare(param) after Prepare() so that Initialize sees the parameter.
        /// </summary>
        public virtual IMvxViewModel<TParameter> Load<TParameter>(Type viewModelType, TParameter param, IMvxBundle parameterValues, IMvxBundle savedState, IMvxNavigateEventArgs navigationArgs)
        {
            if (Construct(viewModelType) is not IMvxViewModel<TParameter> viewModel)
                throw new MvxException($"{viewModelType.FullName} does not take a parameter of type {typeof(TParameter).FullName}");

            viewModel.Start();
            viewModel.Prepare();
            viewModel.Prepare(param);
            viewModel.InitializeTask = viewModel.Initialize();
            return viewModel;
        }

        protected virtual IMvxViewModel Construct(Type viewModelType)
        {
            if (Mvx.IoCProvider.IoCConstruct(viewModelType) is not IMvxViewModel viewModel)
                throw new MvxException($"{viewModelType.FullName} is not a view model");
            // The legacy lifecycle step: a public Init() that the view model declares runs before Start.
            viewModelType.GetMethod("Init", Type.EmptyTypes)?.Invoke(viewModel, null);
            return viewModel;
        }
    }
}
