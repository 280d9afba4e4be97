namespace CloudPanel.Exchange.Models
{
    public enum RetentionPolicyTagAction
    {
        MoveToDeletedItems,
        MoveToFolder,
        DeleteAndAllowRecovery,
        PermanentlyDelete,
        MarkAsPastRetentionLimit,
        MoveToArchive
    }
}
