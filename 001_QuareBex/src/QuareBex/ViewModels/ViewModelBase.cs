using ReactiveUI;

namespace QuareBex.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
