namespace LannoDor.Client.Entities
{
    /// <summary>
    /// Which events of a project notify the user, for one device installation (push) or by e-mail.
    /// </summary>
    public class NotificationInstallationSettings
    {
        public bool NotifyOfBatchPublish { get; set; }

        public bool NotifyIssueOwner { get; set; }

        public bool NotifyIssueAssignee { get; set; }

        public bool NotifyOfDeletedAccounts { get; set; }

        public bool NotifyOfDailyReportCreated { get; set; }

        public bool NotifyOfDailyReportAssigned { get; set; }

        public bool NotifyOfDailyReportAccountDeleted { get; set; }
    }
}
