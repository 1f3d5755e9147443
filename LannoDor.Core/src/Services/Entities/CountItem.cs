/*
 * Immutable value pairing a Guid id with an integer count.
 */
using System;

namespace LannoDor.Core.Services.Entities
{
    public struct CountItem
    {
        public CountItem(Guid id, int count)
        {
            Count = count;
            Id = id;
        }

        public int Count { get; }
        public Guid Id { get; }
    }
}
