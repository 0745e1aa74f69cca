namespace GrepoBot.Dal.Models;

public class BuildingTemplateRecord
{
    public int ID { get; set; }
    public Guid UserID { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// JSON object of building type name to level.
    /// </summary>
    public string BuildingLevelsJson { get; set; } = "{}";
    public DateTime UpdatedAt { get; set; }
}
