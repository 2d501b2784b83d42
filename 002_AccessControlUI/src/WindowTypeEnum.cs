namespace AccessControlUI
{
    /// <summary>Whether an edit window adds a new item or edits an existing one.</summary>
    public enum WindowTypeEnum
    {
        Add,
        Edit
    }
}
