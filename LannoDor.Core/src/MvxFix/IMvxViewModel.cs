namespace LannoDor.Core.MvxFix
{
    /// <summary>
    /// A view model that takes a navigation parameter and hands back a result. The result goes
    /// back through the messenger (NavigationResultMessage), so this only ties the parameter type
    /// to the view model for navigation.
    /// </summary>
    public interface IMvxViewModel<TParameter, TResult> : MvvmCross.ViewModels.IMvxViewModel<TParameter>
    {
    }
}
