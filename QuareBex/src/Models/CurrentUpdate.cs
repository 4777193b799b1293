namespace QuareBex.Models
{
    public static class CurrentUpdate
    {
        public static int ID { get; set; }
        public static bool IsAppUpdate { get; set; }
        public static int RemindUpdate { get; set; }
        public static int PosX { get; set; }
        public static int PosY { get; set; }
        public static string? Url { get; set; }
        public static string? FileName { get; set; }
    }

}
