namespace ObmeNo.Models
{
    public class RememberLogin
    {
        public int ID { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public bool IsRemember { get; set; }
        public string? Uid { get; set; }
    }
}
