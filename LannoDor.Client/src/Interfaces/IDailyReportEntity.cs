/*
 * Marks an entity that belongs to one daily report by id.
 */
namespace LannoDor.Client.Interfaces
{
    public interface IDailyReportEntity
    {
        System.Guid DailyReportId { get; set; }
    }
}
