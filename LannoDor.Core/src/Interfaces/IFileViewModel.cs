/*
 * Declares a read-only file item for views: project, creator and modifier ids, creation and
 * modification times, name, a size held as a long, a combined creation string, one command and an
 * awaitable refresh.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.Interfaces
{
    public interface IFileViewModel
    {
        Guid Id { get; }
        Guid ProjectId { get; }
        Guid CreatedById { get; }
        Guid ModifiedBy { get; }
        DateTimeOffset CreatedOn { get; }
        DateTimeOffset ModifiedOn { get; }
        string Name { get; }
        long Size { get; }
        string CreatedDateAndBy { get; }

        Task RaiseAllPropertiesChanged();

        ICommand MoreInfoCommand { get; }
    }
}
