namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A user of a project, as the project's user list returns it.
    /// </summary>
    public class UserProject
    {
        public Guid? Id { get; set; }

        public Guid? UserProjectRelationId { get; set; }

        public string Email { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public ProjectRole ProjectRole { get; set; }

        public bool IsActive { get; set; }

        public bool IsInvitePending { get; set; }
    }
}
