/*
 * Carries the text that MediaCreater passes to its MessageBoxText callback.
 */
namespace RecoverySD.Core
{
    class MessageBoxInfo
    {
        public string Text
        {
            get;
            set;
        }
    }
}
