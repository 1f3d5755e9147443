// Stands for the platform's ICustomFormsService, the wrapper of the native custom forms SDK: no
// such SDK runs on this desktop stand-in, so it says it is not supported (IsSupported false) and
// every call into the SDK is refused.
using LannoDor.Client.Entities.CustomForms;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models;

namespace LannoDor.Platform;

public class CustomFormsService : ICustomFormsService
{
    public bool IsSupported => false;

    public bool SupportsSync => false;

    public bool SupportsDrafts => false;

    public CustomFormFormat RequiredFormat => default;

    public Task Initialize() => Task.CompletedTask;

    private static Task<T> NotSupported<T>() => Task.FromException<T>(new PlatformNotSupportedException("The custom forms SDK is not available on this platform."));

    public Task<string> Probe() => NotSupported<string>();

    public Task<CustomFormShowResult> ShowForm(string formJson, IReadOnlyList<string> referenceDataSets, string draftJson) => NotSupported<CustomFormShowResult>();

    public Task DeleteSubmissionArtifacts(string submissionGuid) => NotSupported<bool>();

    public Task DeleteDraftFiles(IReadOnlyList<string> filePaths, bool wholeDraft) => NotSupported<bool>();

    public Task CancelForm() => NotSupported<bool>();

    public Task<string> Sync(string username, string token) => NotSupported<string>();

    public Task<string> GetFormsAndSubmissions(string username) => NotSupported<string>();

    public Task<string> ShowFormById(string username, int formId) => NotSupported<string>();

    public Task<string> ShowSubmission(string username, string guid) => NotSupported<string>();

    public Task<string> DeleteSubmission(string username, string guid) => NotSupported<string>();

    public Task<string> ClearData() => NotSupported<string>();
}
