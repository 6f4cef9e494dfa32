namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Switches the add-task wizard to a page; the page index is the enum value.
    /// </summary>
    public class ChangeAddDriverTaskWizardPageMessage
    {
        public int Page { get; }

        public ChangeAddDriverTaskWizardPageMessage(AddDriverTaskWizardPage page)
        {
            Page = (int)page;
        }
    }
}
