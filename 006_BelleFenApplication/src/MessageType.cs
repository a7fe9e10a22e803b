namespace BelleFen.Application
{
  /// <summary>Common message box icons.</summary>
  public enum MessageType
  {
    Information = 0,
    Question = 1,
    Exclamation = 2,
    Warning = 3,
    Error = 4
  }
}
