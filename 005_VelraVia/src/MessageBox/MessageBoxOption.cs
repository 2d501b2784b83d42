namespace VelraVia.MessageBox
{
    /// <summary>
    /// The buttons of SoltedexMessageBoxV2 and its text entry boxes. OK is the same choice as Ok.
    /// </summary>
    public enum MessageBoxOption
    {
        Ok,
        OK = Ok,
        OkCancel,
        YesNo,
        Close,
        ErrorOk
    }
}
