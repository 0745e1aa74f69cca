/*
 * Links one user's town to one building template by its ID.
 */
namespace GrepoBot.Dal.Models;

public class TownTemplateAssignmentRecord
{
    public int ID { get; set; }
    public Guid UserID { get; set; }
    public int TownID { get; set; }
    public int BuildingTemplateID { get; set; }
}
