/*
 * Describes a keyed report entry: a display title, multiline text, a writable read-only flag and
 * whether notes exist.
 */
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.Interfaces
{
    public interface IBaseReportItem : IKeyObject
    {
        public string Title { get; }
        public string MultilineText { get; }
        public bool IsReadOnly { get; set; }
        bool HasNotes { get; }
    }
}
