/*
 * Declares a dropdown entry with an id, a name and two settable flags.
 */
using System;

namespace LannoDor.Core.Interfaces
{
    public interface IDropdownItem
    {
        Guid Id { get; set; }
        string Name { get; set; }
        bool IsActive { get; set; }
        bool Selected { get; set; }
    }
}
