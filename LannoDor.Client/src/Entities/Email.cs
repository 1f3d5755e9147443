namespace LannoDor.Client.Entities
{
    /// <summary>
    /// An e-mail the server sends on the user's behalf.
    /// </summary>
    public class Email
    {
        public List<string> To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public List<EmailAttachment> Attachments { get; set; }
    }

    public class EmailAttachment
    {
        public string FileName { get; set; }

        /// <summary>
        /// Sent as base64, as Newtonsoft writes a byte array.
        /// </summary>
        public byte[] Content { get; set; }
    }
}
