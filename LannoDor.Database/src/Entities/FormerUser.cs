/*
 * User whose FullName is its FirstName alone, without a space or LastName.
 */
namespace LannoDor.Database.Entities
{
    public class FormerUser : User
    {
        public override string FullName => FirstName;
    }
}
