namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// Buttons of a message dialog. YESNO and YES_OR_NO are the same value as YesNo under the
    /// spellings some callers use.
    /// </summary>
    public enum MessageDialogButtonEnum
    {
        Ok,
        YesNo,
        YesCancel,
        Cancel,
        YESNO = YesNo,
        YES_OR_NO = YesNo
    }
}
