namespace ObmeNo.Models
{
    public static class UserModel
    {
        public static string? Email { get; set; }
        public static string? tfaID { get; set; }
        public static string? Address { get; set; }
        public static string? DNS { get; set; }
        public static string? FirstName { get; set; }
        public static string? LastName { get; set; }
        public static string? Description { get; set; }
    }
}
