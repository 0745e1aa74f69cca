namespace GrepoBot.Dal.Models;

/// <summary>
/// The script's code lives in the file at <see cref="Filepath"/>.
/// </summary>
public class CustomScriptRecord
{
    public int ID { get; set; }
    public Guid UserID { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Filepath { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public DateTime AddedAt { get; set; }
}
