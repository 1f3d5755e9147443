/*
 * Anything with a Guid Id; IProjectState items must implement it.
 */
using System;

namespace LannoDor.Core.ViewModelsContext
{
    public interface IKeyObject
    {
        Guid Id { get; }
    }
}
