/*
 * Declares organization lookups: the full list, and a single organization by id.
 */
using LannoDor.Client.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LannoDor.Core.Interfaces
{
    public interface IOrganizationService
    {
        Task<List<Organization>> GetOrganizations();
        Task<Organization> GetOrganization(Guid id);
    }
}
