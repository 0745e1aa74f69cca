/*
 * Stores a name per user for one island, keyed by island ID.
 */
namespace GrepoBot.Dal.Models;

public class CustomIslandName
{
    public int ID { get; set; }
    public Guid UserID { get; set; }
    public int IslandID { get; set; }
    public string Name { get; set; } = string.Empty;
}
