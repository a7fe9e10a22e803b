/// <summary>
/// Used for displaying progress for performing an operation on one or more files.
/// </summary>
public interface IFileProgress
{
    /// <summary>
    /// SetProgress takes either a count, such as 3 of 10, or a percentage.
    /// </summary>
    void SetFilename(string name);
    void SetProgress(int current, int total);
    void SetProgress(double percent);
    void CloseForm();
}
