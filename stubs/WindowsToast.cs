/*
 * Stand-in for the Windows toast platform (Windows.Data.Xml.Dom, Windows.UI.Notifications), which
 * isn't served for .NET Framework and doesn't run under Mono. A toast is shown on the console: its
 * texts, then each button's content and arguments. Lines of standard input answer it: a button's
 * arguments activate that button, an empty line clicks the toast body (arguments ""), and either
 * ends it. "dismiss" is the user's close button: it dismisses the toast (UserCanceled) and ends it.
 * "timeout" lets the shown toast time out (TimedOut) and, as the platform keeps a timed-out toast
 * in its notification queue, the toast stays: a later line may still activate it, or dismiss it
 * there, which ends it. The end of input ends it with no further event.
 */
using System;
using System.Linq;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Data.Xml.Dom
{
    public class XmlDocument
    {
        internal System.Xml.XmlDocument Document = new System.Xml.XmlDocument();

        public void LoadXml(string sXml)
        {
            Document.LoadXml(sXml);
        }
    }
}

namespace Windows.UI.Notifications
{
    public class ToastActivatedEventArgs
    {
        public string Arguments { get; internal set; }
    }

    public enum ToastDismissalReason
    {
        UserCanceled,
        TimedOut
    }

    public class ToastDismissedEventArgs
    {
        public ToastDismissalReason Reason { get; internal set; }
    }

    public class ToastNotification
    {
        public event TypedEventHandler<ToastNotification, object> Activated;
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;

        internal Windows.Data.Xml.Dom.XmlDocument Content;

        public ToastNotification(Windows.Data.Xml.Dom.XmlDocument content)
        {
            Content = content;
        }

        internal void Activate(string sArguments)
        {
            Activated?.Invoke(this, new ToastActivatedEventArgs { Arguments = sArguments });
        }

        internal void Dismiss(ToastDismissalReason reason)
        {
            Dismissed?.Invoke(this, new ToastDismissedEventArgs { Reason = reason });
        }
    }

    public class ToastNotifier
    {
        private readonly string _appId;

        internal ToastNotifier(string sAppId)
        {
            _appId = sAppId;
        }

        /// <summary>
        /// Prints the toast and waits for its answers on standard input. A line that is no button's
        /// arguments is asked again.
        /// </summary>
        public void Show(ToastNotification notification)
        {
            System.Xml.XmlDocument doc = notification.Content.Document;
            Console.WriteLine("[toast " + _appId + "]");
            foreach (System.Xml.XmlNode text in doc.SelectNodes("//text"))
            {
                if (text.InnerText.Trim() != "")
                {
                    Console.WriteLine("  " + text.InnerText.Trim());
                }
            }
            System.Xml.XmlElement[] actions = doc.SelectNodes("//action").Cast<System.Xml.XmlElement>().ToArray();
            foreach (System.Xml.XmlElement action in actions)
            {
                Console.WriteLine("  [" + action.GetAttribute("content") + "] -> " + action.GetAttribute("arguments"));
            }
            Console.WriteLine("Answer with a button's arguments, an empty line for the toast body, dismiss or timeout:");
            bool bQueued = false;
            while (true)
            {
                string sLine = Console.ReadLine();
                if (sLine == null)
                {
                    return;
                }
                if (sLine.Trim() == "dismiss")
                {
                    notification.Dismiss(ToastDismissalReason.UserCanceled);
                    return;
                }
                if (sLine.Trim() == "timeout" && !bQueued)
                {
                    notification.Dismiss(ToastDismissalReason.TimedOut);
                    bQueued = true;
                    continue;
                }
                if (sLine.Trim() == "" || actions.Any(action => action.GetAttribute("arguments") == sLine.Trim()))
                {
                    notification.Activate(sLine.Trim());
                    return;
                }
            }
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string sAppId)
        {
            return new ToastNotifier(sAppId);
        }
    }
}
