namespace EditBox
{
    /// <summary>
    /// Autocorrect options set outside the edit box; the box reads none of them.
    /// </summary>
    public class ExternalAutoCorrectOptions
    {
    }
}
