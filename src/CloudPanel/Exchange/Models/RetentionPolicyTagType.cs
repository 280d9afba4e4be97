namespace CloudPanel.Exchange.Models
{
    public enum RetentionPolicyTagType
    {
        All,
        Archive,
        Calendar,
        Clutter,
        Contacts,
        ConversationHistory,
        DeletedItems,
        Drafts,
        Inbox,
        JunkEmail,
        Journal,
        Notes,
        Outbox,
        Personal,
        RecoverableItems,
        RssSubscriptions,
        SentItems,
        SyncIssues,
        Tasks
    }
}
