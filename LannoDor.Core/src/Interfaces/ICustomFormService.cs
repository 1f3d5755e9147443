/*
 * Declares the core operations for custom forms. Organizations and projects are identified by Guid
 * and forms by a long id. Callers mint a token, list forms, and fetch a form's definition and
 * reference data. A filled result is then submitted, or stored as a draft that can be listed per
 * project and deleted by its string id. Queued submissions are pushed by UploadPendingSubmissions,
 * which can be cancelled, and DeleteStructure clears data for a given Account.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.CustomForms;
using LannoDor.Core.Models;

namespace LannoDor.Core.Interfaces;

/// <summary>
/// Wraps the server's Custom Forms endpoints and composes them with the native
/// plugin (<see cref="ICustomFormsService"/>): sync, offline cache, upload queue and drafts.
/// </summary>
public interface ICustomFormService
{
    /// <summary>
    /// The token comes back inside a ServerResult, so callers must read the result to get the
    /// CustomFormTokenDTO.
    /// </summary>
    Task<ServerResult<CustomFormTokenDTO>> MintToken(Guid organizationId);
    Task<IReadOnlyList<CustomFormDTO>> SyncDown(Guid projectId);
    Task<bool> IsCustomFormsEnabled();
    Task<bool> IsCustomFormsAvailable(Guid projectId, Guid organizationId, bool skipGetFromBackend = false);
    Task<IReadOnlyList<CustomFormDTO>> GetForms(Guid organizationId);
    Task<IReadOnlyList<CustomFormDTO>> GetProjectForms(Guid organizationId, Guid projectId);
    Task<string> GetFormDefinition(Guid organizationId, long formId);
    Task<IReadOnlyList<CustomFormReferenceDataDTO>> GetReferenceDataSets(Guid organizationId);
    /// <summary>
    /// Reference data comes back as raw JSON strings, the same list-of-string shape that
    /// ICustomFormsService.ShowForm takes as referenceDataSets.
    /// </summary>
    Task<IReadOnlyList<string>> GetReferenceDataJson(Guid organizationId, long formId);
    /// <summary>
    /// Takes the CustomFormShowResult type that ICustomFormsService.ShowForm returns, so a shown
    /// form's result can be passed straight in.
    /// </summary>
    Task<bool> SubmitForm(Guid organizationId, long formId, CustomFormShowResult result);
    Task UploadPendingSubmissions(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LannoDor.Client.Entities.CustomForms.CustomFormDraft>> GetDrafts(Guid organizationId, Guid projectId);
    /// <summary>
    /// draftId is the same string key that DeleteDraft takes.
    /// </summary>
    Task<bool> SaveDraft(Guid organizationId, long formId, string formName, CustomFormShowResult result, string draftId);
    Task DeleteDraft(string draftId);
    Task DeleteStructure(Account account);
}
