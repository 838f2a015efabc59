/*
 * Holds the outcome of creating a tab, so that one thread can publish a TwTab and another can poll
 * for it. Completed and isOK read a three-state int under Locker: 0 means pending, 1 means a tab
 * was set, and -1 means null was set. set_twTab records the result, and get_TwTab_clone hands back
 * the stored reference under the same lock.
 */
namespace twitteryGirls
{
    // タブ作成の結果 (TwTab) と完了状態をスレッドセーフで保持するクラス
    public class AddTabResultSet
    {
        private TwTab _twTab = null;
        private int _completed = 0;
        private string _pageId_str;
        private readonly object Locker = new object();
        public bool Completed
        {
            get { lock (Locker) { if (_completed != 0) { return (true); } else { return (false); } } }
        }
        public bool isOK
        {
            get { lock (Locker) { if (_completed == 1) { return (true); } else { return (false); } } }
        }
        /// <summary>
        /// Set only by the constructor and read without the lock.
        /// </summary>
        public string PageId_str { get { return (_pageId_str); } }
        public AddTabResultSet(string pageId_str)
        {
            _pageId_str = pageId_str;
        }
        public TwTab get_TwTab_clone()
        {
            TwTab rc = null;
            lock (Locker)
            {
                if (_twTab == null) { return (null); }
                rc = _twTab;
            }
            return (rc);
        }
        public void set_twTab(TwTab twtab)
        {
            lock (Locker)
            {
                _twTab = twtab;
                if (twtab == null)
                {
                    // A null tab still counts as finished, so Completed becomes true while isOK
                    // stays false.
                    _completed = -1;
                }
                else
                {
                    _completed = 1;
                }
            }
        }
    }
}
