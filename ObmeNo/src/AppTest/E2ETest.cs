namespace ObmeNo.AppTest;

public static class E2ETest
{
    // Set by tests only: skips the XDR enrollment at login
    public static bool DebugTest { get; set; }
}
