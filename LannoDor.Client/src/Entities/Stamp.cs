/*
 * A stamp known only by its Id; it holds no other data.
 */
namespace LannoDor.Client.Entities;

public class Stamp
{
    public Guid Id { get; set; }
}
