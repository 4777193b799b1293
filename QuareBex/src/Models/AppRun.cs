namespace QuareBex.Models
{
    public static class AppRun
    {
        public static bool IsStart { get; set; }
    }

}
