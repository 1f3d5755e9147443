/*
 * Declares two enums: custom form submission upload states and the two custom form formats.
 */
namespace LannoDor.Client.Entities.CustomForms;

public enum CustomFormSubmissionUploadState { Pending, Failed }

public enum CustomFormFormat
{
    Flat,
    Sync
}
