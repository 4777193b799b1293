namespace ObmeNo.Models
{
    public class LoginData
    {
        public int ID
        {
            get; set;
        }
        public bool IsLoggedIn
        {
            get; set;
        }
        public string? Uid
        {
            get; set;
        }
    }
}
