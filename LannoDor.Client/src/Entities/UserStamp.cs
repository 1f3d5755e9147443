/*
 * Holds only a Guid Id, with no table attributes.
 */
namespace LannoDor.Client.Entities;

public class UserStamp
{
    public Guid Id { get; set; }
}
