/*
 * Pairs one user id with the read and write flags that user holds on a shared layer.
 */
namespace LannoDor.Client.Entities.Annotations
{
    public class SharedLayerUserPermission
    {
        /// <summary>
        /// Leaves UserId as Guid.Empty and Permission as None.
        /// </summary>
        public SharedLayerUserPermission()
        {
        }

        public SharedLayerUserPermission(Guid userId, SharedLayerPermission permission)
        {
            UserId = userId;
            Permission = permission;
        }

        public Guid UserId { get; set; }

        public SharedLayerPermission Permission { get; set; }
    }
}
