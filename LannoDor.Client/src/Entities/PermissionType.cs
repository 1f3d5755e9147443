/*
 * Permissions on a feature: read or write.
 */
namespace LannoDor.Client.Entities;

public enum PermissionType
{
    Feature_Read,
    Feature_Write,
}
