/*
 * Flags enum, so values combine bitwise: Public | Private equals 3.
 */
using System;

namespace LannoDor.Core.Services.Entities
{
    [Flags]
    public enum ExportLayerPermission
    {
        None = 0,
        Public = 1,
        Private = 2,
        Shared = 4,
    }
}
