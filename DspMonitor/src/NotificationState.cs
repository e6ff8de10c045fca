/*
 * Carries one monitor report: balloon caption and text, either possibly null, plus a failure flag.
 */
namespace DspMonitor
{
    class NotificationState
    {
        public string caption, message;
        public bool failure;

        public NotificationState(string cap, string msg, bool fail) 
        {
            caption = cap;
            message = msg;
            failure = fail;
        }
    }
}
