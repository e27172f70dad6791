namespace VOBMsg
{
  public sealed class VobMsg
  {
    #region Variables

    // Message WM_USER
    private const int WM_USER = 0x400;

    // The message for receivng the message.
    public const int WM_USERMSG = WM_USER + 1;
    #endregion

    /// <summary>
    /// Private so this constants-only class cannot be instantiated.
    /// </summary>
    private VobMsg()
    {
    }
  }
}
