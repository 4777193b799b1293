using ReactiveUI;

namespace ObmeNo.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
