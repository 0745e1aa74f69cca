/*
 * One user's farmed resource amount recorded for one date.
 */
namespace GrepoBot.Dal.Models;

public class FarmingHistoryRecord
{
    public int ID { get; set; }
    public Guid UserID { get; set; }
    public DateTime Date { get; set; }
    public long FarmedResources { get; set; }
}
