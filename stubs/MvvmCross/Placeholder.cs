// Replaces MvvmCross for this project; filled by the MvvmCross issue.
namespace MvvmCross { }
