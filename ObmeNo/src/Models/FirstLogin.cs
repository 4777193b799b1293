namespace ObmeNo.Models
{
    public class FirstLogin
    {
        public int ID { get; set; }
        public bool IsFirstTime { get; set; }
    }
}
