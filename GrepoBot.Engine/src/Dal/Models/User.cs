namespace GrepoBot.Dal.Models;

/// <summary>
/// One account on one world; its generated ID is the UserID of every other record.
/// </summary>
public class User
{
    public Guid ID { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public int WorldNumber { get; set; }
}
