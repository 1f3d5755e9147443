/*
 * Expands a flags value into the individual enum members set in it. The default zero member is
 * excluded because HasFlag always matches it.
 */
using System;
using System.Linq;

namespace LannoDor.Core.Services.Entities
{
    public static class ExportLayerPermissionExtensions
    {
        public static ExportLayerPermission[] ToArray(this ExportLayerPermission permission)
        {
            return ((ExportLayerPermission[])Enum.GetValues(typeof(ExportLayerPermission)))
                .Except(new[] { default(ExportLayerPermission) })
                .Where(p => permission.HasFlag(p))
                .ToArray();
        }
    }
}
