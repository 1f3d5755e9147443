/*
 * Pairs one user record with an issue status for that user.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Database.Entities;

namespace LannoDor.Core.Services.Entities
{
    public class UserStatus
    {
        public User User { get; set; }

        public IssueStatus Status { get; set; }
    }
}
