namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// Icon of a message dialog. The upper-case names are the same values under the spelling some
    /// callers use.
    /// </summary>
    public enum MessageDialogIconEnum
    {
        Loading,
        Question,
        Exclamation,
        Warning,
        Error,
        Confirm,
        QUESTION = Question,
        ERROR = Error
    }
}
