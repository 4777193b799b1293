/*
 * Login page model whose login flag uses a change-notifying backing field, while its logout flag
 * stays constant true.
 */
using ObmeNo.Conn;
using ReactiveUI;
using System;
using System.Diagnostics;

namespace ObmeNo.ViewModels;

public class LoginViewModel : PageViewModelBase
{
    bool _CanNavigateLogin;
    public LoginViewModel()
    {
        Trace.WriteLine("LOGIN PAGE..!!");
        // Each new login page resets this shared configuration flag to false.
        GetStatus.IsConfig = false;
    }

    public override bool _Login
    {
        get => _CanNavigateLogin;
        // Raises change notification only when the value differs.
        protected set => this.RaiseAndSetIfChanged(ref _CanNavigateLogin, value);
    }
    public override bool _Logout { get => true; protected set => throw new System.NotSupportedException(); }

}
