/*
 * Dashboard page model with fixed title and message text and constant navigation flags.
 */
using ReactiveUI;

namespace ObmeNo.ViewModels;

public class DashboardViewModel : PageViewModelBase
{
    public string Title => "ObmeNo";
    public string Message => "Under Construction WinOS & MacOS...";
    /// <summary>
    /// Setting either constant flag throws NotSupportedException.
    /// </summary>
    public override bool _Login { get => true; protected set => throw new System.NotSupportedException(); }
    public override bool _Logout { get => false; protected set => throw new System.NotSupportedException(); }

}
