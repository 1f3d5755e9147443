/*
 * Declares the native side of custom forms: capability flags and the required format, an
 * Initialize call, and showing a form that yields a CustomFormShowResult. It also covers cleanup
 * of submission and draft files, plus sync and lookup calls that take a username and return
 * strings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoDor.Core.Models;

namespace LannoDor.Core.Interfaces;

/// <summary>
/// Wrapper around the native custom forms plugin, which caches forms and submissions.
/// </summary>
public interface ICustomFormsService
{
    /// <summary>
    /// Callers can read these capability flags before relying on the form, sync or draft members.
    /// </summary>
    bool IsSupported { get; }

    bool SupportsSync { get; }

    bool SupportsDrafts { get; }

    LannoDor.Client.Entities.CustomForms.CustomFormFormat RequiredFormat { get; }

    Task Initialize();

    Task<string> Probe();

    Task<CustomFormShowResult> ShowForm(string formJson, IReadOnlyList<string> referenceDataSets, string draftJson);

    Task DeleteSubmissionArtifacts(string submissionGuid);

    Task DeleteDraftFiles(IReadOnlyList<string> filePaths, bool wholeDraft);

    Task CancelForm();

    Task<string> Sync(string username, string token);

    Task<string> GetFormsAndSubmissions(string username);

    /// <summary>
    /// Takes the form id as int, while ICustomFormService identifies forms by long.
    /// </summary>
    Task<string> ShowFormById(string username, int formId);

    Task<string> ShowSubmission(string username, string guid);

    Task<string> DeleteSubmission(string username, string guid);

    Task<string> ClearData();
}
