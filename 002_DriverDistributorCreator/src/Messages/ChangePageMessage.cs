/*
 * Message carrying the page to switch to, stored as an int.
 */
namespace DriverDistributor.Creator.Messages
{
    public class ChangePageMessage
    {
        private int _page;
        public int Page
        {
            get { return _page; }
            set { _page = value; }
        }

        public ChangePageMessage(int page)
        {
            Page = page;
        }

        /// <summary>
        /// Casts the enum, so WELCOMESCREEN gives 0 and TASKSSCREEN gives 1.
        /// </summary>
        public ChangePageMessage(Page page)
        {
            Page = (int)page;
        }     
    }
}
