namespace QuadDraw
{
    /// <summary>
    /// A window that can hold QDView's focus; typeForm() names it ("TestForm", "DebugForm").
    /// </summary>
    public interface PDForm
    {
        string typeForm();
    }
}
