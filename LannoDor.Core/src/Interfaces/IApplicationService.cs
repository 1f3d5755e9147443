/*
 * Declares outward actions: placing a call, composing or sending email, and asking the user for
 * recipient addresses. PrepareEmail builds an Email from a file path or raw bytes, and
 * SendEmail(Email) returns a bool.
 */
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.Interfaces
{
    public interface IApplicationService
    {
        Task Call(string phoneNumber);
        /// <summary>
        /// With params, recipients can be listed inline, and a call that lists none passes an empty
        /// array.
        /// </summary>
        Task ComposeEmail(string subject, string body, params string[] to);
        Email PrepareEmail(string[] recipients, string subject, string body, string attachmentPath = null, string fileName = null, bool isImage = true);
        Email PrepareEmail(string[] recipients, string subject, string body, byte[] attachmentContent, string fileName);
        Task<string[]> PromptUserForEmailAddresses();
        Task<bool> SendEmail(Email email);
        Task SendEmail(string subject, string body, byte[] attachmentContent = null, string attachmentName = "Attachment", string progressText = "loading_please_wait", FileType fileType = FileType.Png);
    }
}
