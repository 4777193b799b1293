namespace ObmeNo.Models
{
    public class AppUpdate
    {
        public int ID
        {
            get; set;
        }
        public bool IsAppUpdate
        {
            get; set;
        }
        public int RemindUpdate
        {
            get; set;
        }
        public int PosX
        {
            get; set;
        }
        public int PosY
        {
            get; set;
        }
        public string? Url
        {
            get; set;
        }
    }
}
