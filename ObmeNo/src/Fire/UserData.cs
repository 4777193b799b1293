namespace ObmeNo.Fire;

// The user's Firestore document (users/<uid>)
public class UserData
{
    public string OrganizationId { get; set; }
    public string TFAid { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Description { get; set; }
    public string SASEconfig { get; set; }
}
