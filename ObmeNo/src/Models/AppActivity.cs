namespace ObmeNo.Models
{
    public class AppActivity
    {
        public int ID { get; set; }
        public bool IsOpenedApp { get; set; }
        public int CurrentPID { get; set; }
        public int OtherPID { get; set; }
    }
}
