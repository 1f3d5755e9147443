/*
 * Serves organizations from the signed-in account's user database. It opens the repository on
 * first use and reopens it when IsSameServerAccount reports a different account.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Database;

namespace LannoDor.Core.Services;

public class OrganizationService : IOrganizationService
{
    private readonly IDatabaseService _db;
    private readonly IAccountService _accountService;

    /// <summary>
    /// Account that the cached _organizationRepo belongs to; null until first use.
    /// </summary>
    private Client.Entities.Account? _currentAccount;
    private IRepository<Organization>? _organizationRepo;

    public OrganizationService(IDatabaseService databaseService, IAccountService accountService)
    {
        _db = databaseService;
        _accountService = accountService;
    }

    /// <summary>
    /// Each public method calls this first. The cached repository is reused while
    /// IsSameServerAccount holds for the current account; otherwise the new account is remembered
    /// and the repository is fetched from its database.
    /// </summary>
    private async Task InitRepos()
    {
        if (_currentAccount is not null &&
            _currentAccount.IsSameServerAccount(_accountService.Account))
        {
            // No need to do change anything
            return;
        }

        _currentAccount = _accountService.Account;

        var userDb = await _db.GetUserDatabase(_currentAccount!);
        _organizationRepo = await userDb.GetRepository<Organization>();
    }

    public async Task<List<Organization>> GetOrganizations()
    {
        await InitRepos();
        return await _organizationRepo!.Get();
    }

    public async Task<Organization?> GetOrganization(Guid id)
    {
        await InitRepos();
        return await _organizationRepo!.Get(id);
    }
}
