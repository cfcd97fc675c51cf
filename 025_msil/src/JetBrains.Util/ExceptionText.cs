namespace JetBrains.Util
{
  /// <summary>
  ///   An exception rendered by <see cref="ExceptionRenderer.RenderException"/>: the message for the user and the full technical text.
  /// </summary>
  internal class ExceptionText
  {
    public readonly string Message;

    public readonly string FullText;

    public ExceptionText(string message, string fullText)
    {
      Message = message;
      FullText = fullText;
    }
  }
}
