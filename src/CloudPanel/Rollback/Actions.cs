namespace CloudPanel.Rollback
{
    public enum Actions
    {
        Exch_New_RetentionPolicy,
        Exch_New_RetentionPolicyTag
    }
}
