// Replaces MvvmCross for this project: a view or cell that is bound to a data context.
namespace MvvmCross.Base
{
    public interface IMvxDataConsumer
    {
        object DataContext { get; set; }
    }
}
