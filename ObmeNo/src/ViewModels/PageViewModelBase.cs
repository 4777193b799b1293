/*
 * Abstract page base that requires each page to expose login and logout flags.
 */
namespace ObmeNo.ViewModels;

public abstract class PageViewModelBase : ViewModelBase
{
    public abstract bool _Login { get; protected set; }
    public abstract bool _Logout { get; protected set; }
}
