/*
 * One stored result: bandit camp stages cleared by a user on a date.
 */
namespace GrepoBot.Dal.Models;

public class BanditCampHistoryRecord
{
    public int ID { get; set; }
    public Guid UserID { get; set; }
    public DateTime Date { get; set; }
    public int StagesCleared { get; set; }
}
