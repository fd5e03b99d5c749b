/*
 * Builds and shows Windows toast notifications that suggest a battery mode and then confirm the
 * user's choice. Each answer is passed on as a registry value, and events are appended to a log
 * file. Before showing a toast, a show method calls the string-update method, which reads a
 * language ID from the registry and fills shared static strings. The two XML properties then put
 * those strings into the toast markup at the moment they are read. The suggestion toast's Yes
 * button carries sActionArgument, and ToastActivated turns that argument, "no", "gotit" or an
 * empty body click into a ToastAICharger write through the named-pipe client. After a Yes it also
 * shows the confirmation toast, and dismissals write close_toast.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using System.ComponentModel;

namespace InfoToast
{
    /// <summary>
    /// Every member is static, so all toasts shown by the process share one set of message strings,
    /// one platform index and one dismissal flag, and handlers for one toast can see values set for
    /// another.
    /// </summary>
    class Toast
    {
        /// <summary>
        /// Mode the caller asks the toast to suggest. Members after Unknown count up from 0, so
        /// Mobility is 0, Balanced 1, Battery 2 and AI 3. Both show methods return without showing
        /// anything for Unknown and AI.
        /// </summary>
        public enum BatteryModeNumber
        {
            Unknown = -1,
	        /// <summary>
	        /// Mobility, Balanced and Battery are the only members that have message texts and a
	        /// Yes argument in the string-update method.
	        /// </summary>
	        Mobility,
	        Balanced,
	        Battery,
            AI
        }
        

        /// <summary>
        /// Markup for the suggestion toast, rebuilt on every read from the current
        /// sAIDetectModeMessage, sActionNo, sActionYes and sActionArgument. It must therefore be
        /// read after the string-update method has set them for the wanted mode and language.
        /// </summary>
        private static string sXMLToastSuggestBatteryMode
        {
            get
            {
                // The first text element holds a single space, which leaves the title line blank
                // so the grouped message carries the content. The No button always sends "no",
                // while the Yes button sends the mode word, which ToastActivated compares
                // literally.
                return "<toast scenario=\"default\">" +
                         "  <visual>" +
                            "    <binding template=\"ToastGeneric\">" +
                                "      <text> </text>" +
                                "      <group>" +
                                    "        <subgroup>" +
                                        "          <text hint-wrap=\"true\">" + sAIDetectModeMessage + "</text>" +
                                    "        </subgroup>" +
                                "      </group>" +
                             "    </binding>" +
                         "  </visual>" +
                         "  <actions>" +
                         "    <action activationType=\"foreground\" content=\"" + sActionNo + "\" arguments=\"no\" />" +
                         "    <action activationType=\"foreground\" content=\"" + sActionYes + "\" arguments=\"" + sActionArgument + "\" />" +
                         "  </actions>" +
                          "  <audio src=\"ms-appx:///Assets/NewMessage.mp3\"/>" +
                      "</toast>";
            }
        }

        /// <summary>
        /// Markup for the confirmation toast shown after a mode is accepted. It reads
        /// sMessageAfterSetBatteryMode and sActionGotit at call time, and its only button sends
        /// "gotit", which ToastActivated handles the same way as "no".
        /// </summary>
        private static string sXMLToastGotIt
        {
            get
            {
                // Same layout and sound as the suggestion toast, with the two buttons replaced by
                // one, so the two toasts look alike apart from text and button count.
                return "<toast scenario=\"default\">" +
                         "  <visual>" +
                            "    <binding template=\"ToastGeneric\">" +
                                "      <text> </text>" +
                                "      <group>" +
                                    "        <subgroup>" +
                                        "          <text hint-wrap=\"true\">" + sMessageAfterSetBatteryMode + "</text>" +
                                    "        </subgroup>" +
                                "      </group>" +
                             "    </binding>" +
                         "  </visual>" +
                         "  <actions>" +
                         "    <action activationType=\"foreground\" content=\"" + sActionGotit + "\" arguments=\"gotit\" />" +
                         "  </actions>" +
                          "  <audio src=\"ms-appx:///Assets/NewMessage.mp3\"/>" +
                      "</toast>";
            }
        }

        /// <summary>
        /// Folder that holds the log file. WriteLog appends to a file inside it and never creates
        /// the folder itself, so when the folder is absent every log write fails and is silently
        /// dropped.
        /// </summary>
        public static string m_sLogFolder = @"C:\ProgramData\PELRAVEL\NoteBook\SystemDiagnosis";
        /// <summary>
        /// Static field initializers run in textual order, so this line relies on m_sLogFolder
        /// being declared above it. If the two were swapped, the folder would still be null here
        /// and the path would shrink to a backslash followed by the file name.
        /// </summary>
        public static string m_sLogFile = m_sLogFolder + @"\SystemDiagnosis_Log.txt";
        /// <summary>
        /// Shared index into both APP_ID and sBatteryModeKeyName_LM, so the two arrays must keep
        /// the same order and length. An index past the last entry makes each lookup throw, and the
        /// surrounding catch blocks log that.
        /// </summary>
        public static int UI_Platform = 0;
        /// <summary>
        /// Mode word ("mobility", "balanced" or "battery") that the Yes button sends back. Only the
        /// string-update method sets it, and it stays empty until that method first runs.
        /// </summary>
        public static string sActionArgument = "";
        /// <summary>
        /// Suggestion text for the current mode and language, set by the string-update method and
        /// read by the suggestion XML property.
        /// </summary>
        static string sAIDetectModeMessage = "";
        /// <summary>
        /// Confirmation text for the got-it toast. It is filled in the same step as the suggestion
        /// text, so both toasts use the same language and mode.
        /// </summary>
        static string sMessageAfterSetBatteryMode = "";
        static string sActionYes = "";
        static string sActionNo = "";
        static string sActionGotit = "";
        /// <summary>
        /// Counts dismissals of the suggestion toast that leave it in the notification queue: the
        /// first such dismissal only sets it to true, and each later one writes close_toast.
        /// Nothing in this class sets it back to false. After one dismissal, every later suggestion
        /// toast in the same process writes close_toast on its first dismissal.
        /// </summary>
        static bool bAIChargerToastInQueueBox = false;

        /// <summary>
        /// Application IDs passed to CreateToastNotifier, chosen by UI_Platform. Each trailing
        /// comment names the platform its entry serves, and slot 0 holds the literal "Keep Empty"
        /// text, so the real entries run from 1 to 4.
        /// </summary>
        static string[] APP_ID = new string[] { "Keep Empty",
            "9426SYVANOINTERNATION.DragonCenter_kzh8wxbdkxb8p!App", //UIPlatform.DCMicrosoftStore
            "9426SYVANOINTERNATION.CreatorCenter_kzh8wxbdkxb8p!App", //UIPlatform.CCMicrosoftStore
            "9426SYVANOINTERNATION.BusinessCenter_kzh8wxbdkxb8p!App", //UIPlatform.BCMicrosoftStore
            "PELRAVELCenter"}; //UIPlatform.DCAppCenter

        /// <summary>
        /// Key under the local machine hive, also chosen by UI_Platform. It holds the UILCID
        /// language value and receives every ToastAICharger answer. The first two platforms share
        /// the same key path.
        /// </summary>
        public static string[] sBatteryModeKeyName_LM = new string[] { "Keep Empty",
            @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\Battery", //UIPlatform.DCMicrosoftStore
            @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\Battery", //UIPlatform.CCMicrosoftStore
            @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\Battery Optimizer", //UIPlatform.BCMicrosoftStore
            @"SOFTWARE\WOW6432Node\PELRAVEL\PELRAVEL Center\Component\System Diagnosis"}; //UIPlatform.DCAppCenter


        /// <summary>
        /// Shows the suggestion toast for one mode. The order matters: strings are refreshed first,
        /// then the XML property is read so it picks them up, then both handlers are attached
        /// before Show so no event can arrive unhandled. Any exception, for instance from LoadXml
        /// or the notifier, is logged, and the method returns without a toast.
        /// </summary>
        public static void ShowAIChargerToast_PELRAVELCenterPro(BatteryModeNumber batteryModeNumber)
        {
            try
            {
                // No inner switch has a case for these two values, so returning here keeps a toast
                // from showing whatever texts an earlier call left in the shared fields.
                if (batteryModeNumber == BatteryModeNumber.Unknown || batteryModeNumber == BatteryModeNumber.AI)
                    return;

                // Besides the message texts, this also resets sActionArgument, which the Yes
                // button in the XML reads next.
                UpdateToastXML_PELRAVELCenterPro(batteryModeNumber);

                // This is the Windows Runtime XmlDocument from Windows.Data.Xml.Dom, the type
                // ToastNotification requires, not the System.Xml one.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sXMLToastSuggestBatteryMode);
                 
                WriteLog("InfoToast", "Log", "ShowAIChargerToast_PELRAVELCenterPro", "Ready to toast");
                // ToastActivated is shared with the got-it toast. Only the dismissal handler
                // differs between the two toasts.
                ToastNotification toast = new ToastNotification(doc);

                // Activated event
                toast.Activated += ToastActivated;


                // Dissmissed event
                toast.Dismissed += ToastAIChargerDismissed;
                

                // Show
                ToastNotificationManager.CreateToastNotifier(APP_ID[UI_Platform]).Show(toast);

            }
            catch (Exception ex)
            {
                // A failure inside the string-update method is logged there and does not reach
                // this catch. This method then still shows the toast, using whatever strings were
                // set before.
                WriteLog("InfoToast", "Exception", "ShowAIChargerToast_PELRAVELCenterPro", ex.ToString());
            }

        }

        /// <summary>
        /// Shows the confirmation toast after the user accepted a mode. ToastActivated calls it
        /// with the enum value matching the argument. For example, "battery" arrives here as
        /// Battery, which reloads the Battery texts in the current language before the XML is
        /// built.
        /// </summary>
        public static void ShowAIChargerToastGotIt_PELRAVELCenterPro(BatteryModeNumber batteryModeNumber)
        {
            try
            {
                // ToastActivated only ever passes Mobility, Balanced or Battery, so this guard
                // matters just for other callers.
                if (batteryModeNumber == BatteryModeNumber.Unknown || batteryModeNumber == BatteryModeNumber.AI)
                    return;

                // Refreshes sMessageAfterSetBatteryMode and sActionGotit, and picks up any UILCID
                // change made since the suggestion toast was shown.
                UpdateToastXML_PELRAVELCenterPro(batteryModeNumber);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sXMLToastGotIt);

                // Create toast
                ToastNotification toast = new ToastNotification(doc);

                // Activated event
                toast.Activated += ToastActivated;


                // Dissmissed event
                toast.Dismissed += ToastGotItDismissed;


                // Show
                ToastNotificationManager.CreateToastNotifier(APP_ID[UI_Platform]).Show(toast);

            }
            catch (Exception ex)
            {
                WriteLog("InfoToast", "Exception", "ShowAIChargerToastGotIt_PELRAVELCenterPro", ex.ToString());
            }

        }


        /// <summary>
        /// Reads the interface language from the UILCID value and fills every shared toast string
        /// for that language and the given mode. The button labels depend only on the language,
        /// while the two messages and the Yes argument depend on both. For example, UILCID "1041"
        /// with Balanced selects the Japanese labels and Balanced messages and sets the argument to
        /// "balanced". Exceptions are logged and may leave the strings partly updated.
        /// </summary>
        private static void UpdateToastXML_PELRAVELCenterPro(BatteryModeNumber batteryModeNumber)
        {
            try
            {
                #region Notification-RegistryParser

                {
                    // English ID, kept when the value is absent or cannot be parsed.
                    string item_strUILCID = "1033";
                    // The existence check keeps a missing value on the 1033 default. ReadRegistry
                    // would return an empty string anyway, which TryParse rejects, so both paths
                    // end the same way.
                    if (RegistryExisted("LM", sBatteryModeKeyName_LM[UI_Platform], "UILCID"))
                    {
                        // DWORD and string values both come back as text here, because
                        // ReadRegistry applies ToString to whatever GetValue returns.
                        item_strUILCID = ReadRegistry("LM", sBatteryModeKeyName_LM[UI_Platform], "UILCID");
                    }
                    int lid;
                    // A value such as "abc" fails to parse and falls back to 1033. A number that
                    // matches no case, such as "9999", parses but lands in the default branch, so
                    // both cases end up in English.
                    if (!Int32.TryParse(item_strUILCID, out lid))
                    {
                        lid = 1033;
                    }

                    // Every language case has the same shape: three button labels from resources,
                    // then an inner switch on the mode for the two messages and the argument. The
                    // argument words are identical in every language because ToastActivated
                    // compares them literally; only the displayed texts are translated.
                    switch (lid)
                    {
                        case (1031):    //German
                            sActionYes = Properties.Resources.String_Yes_de;
                            sActionNo = Properties.Resources.String_No_de;
                            sActionGotit = Properties.Resources.String_GotIt_de;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_de;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_de;
                                    sActionArgument = "mobility";//de
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_de;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_de;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_de;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_de;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;

                        case (3082):    //SpanishInternational
                            sActionYes = Properties.Resources.String_Yes_es;
                            sActionNo = Properties.Resources.String_No_es;
                            sActionGotit = Properties.Resources.String_GotIt_es;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_es;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_es;
                                    sActionArgument = "mobility";
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_es;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_es;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_es;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_es;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;

                        case (1036):    //French
                            sActionYes = Properties.Resources.String_Yes_fr;
                            sActionNo = Properties.Resources.String_No_fr;
                            sActionGotit = Properties.Resources.String_GotIt_fr;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_fr;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_fr;
                                    sActionArgument = "mobility";
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_fr;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_fr;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_fr;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_fr;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;

                        case (1040):    //Italian
                            sActionYes = Properties.Resources.String_Yes_it;
                            sActionNo = Properties.Resources.String_No_it;
                            sActionGotit = Properties.Resources.String_GotIt_it;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_it;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_it;
                                    sActionArgument = "mobility";
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_it;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_it;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_it;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_it;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;

                        case (1041):    //Japanese
                            sActionYes = Properties.Resources.String_Yes_ja;
                            sActionNo = Properties.Resources.String_No_ja;
                            sActionGotit = Properties.Resources.String_GotIt_ja;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_ja;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_ja;
                                    sActionArgument = "mobility";
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_ja;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_ja;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_ja;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_ja;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;

                        case (1042):    //Korean
                            sActionYes = Properties.Resources.String_Yes_ko;
                            sActionNo = Properties.Resources.String_No_ko;
                            sActionGotit = Properties.Resources.String_GotIt_ko;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_ko;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_ko;
                                    sActionArgument = "mobility";
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_ko;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_ko;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_ko;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_ko;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;

                        case (1045):    //Polish
                            sActionYes = Properties.Resources.String_Yes_pl;
                            sActionNo = Properties.Resources.String_No_pl;
                            sActionGotit = Properties.Resources.String_GotIt_pl;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_pl;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_pl;
                                    sActionArgument = "mobility";
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_pl;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_pl;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_pl;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_pl;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;

                        case (2070):    //Portuguese
                            sActionYes = Properties.Resources.String_Yes_pt;
                            sActionNo = Properties.Resources.String_No_pt;
                            sActionGotit = Properties.Resources.String_GotIt_pt;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_pt;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_pt;
                                    sActionArgument = "mobility";
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_pt;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_pt;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_pt;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_pt;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;
                        case (1055):    //Turkish
                            sActionYes = Properties.Resources.String_Yes_tr;
                            sActionNo = Properties.Resources.String_No_tr;
                            sActionGotit = Properties.Resources.String_GotIt_tr;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_tr;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_tr;
                                    sActionArgument = "mobility";
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_tr;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_tr;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_tr;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_tr;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;

                        case (1049):    //Russian
                            sActionYes = Properties.Resources.String_Yes_ru;
                            sActionNo = Properties.Resources.String_No_ru;
                            sActionGotit = Properties.Resources.String_GotIt_ru;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_ru;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_ru;
                                    sActionArgument = "mobility";
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_ru;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_ru;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_ru;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_ru;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;

                        // The two Chinese cases pick resources by the zh_tw and zh_cn suffixes,
                        // chosen by LCID 1028 and 2052.
                        case (1028):    //TraditionalChinese
                            sActionYes = Properties.Resources.String_Yes_zh_tw;
                            sActionNo = Properties.Resources.String_No_zh_tw;
                            sActionGotit = Properties.Resources.String_GotIt_zh_tw;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_zh_tw;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_zh_tw;
                                    sActionArgument = "mobility";
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_zh_tw;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_zh_tw;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_zh_tw;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_zh_tw;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;
                        case (2052):    //SimpleChinese
                            sActionYes = Properties.Resources.String_Yes_zh_cn;
                            sActionNo = Properties.Resources.String_No_zh_cn;
                            sActionGotit = Properties.Resources.String_GotIt_zh_cn;
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_zh_cn;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_zh_cn;
                                    sActionArgument = "mobility";
                                    break;
                                case BatteryModeNumber.Balanced:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_zh_cn;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_zh_cn;
                                    sActionArgument = "balanced";
                                    break;
                                case BatteryModeNumber.Battery:
                                    sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_zh_cn;
                                    sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_zh_cn;
                                    sActionArgument = "battery";
                                    break;
                            }
                            break;

                        case (1033):    //English
                        // 1033 shares the default branch, so any ID not listed above also gets the
                        // English texts.
                        default:
                            sActionYes = Properties.Resources.String_Yes_en;
                            sActionNo = Properties.Resources.String_No_en;
                            sActionGotit = Properties.Resources.String_GotIt_en;
                            // Unknown and AI have no case in any inner switch, so for them only
                            // the button labels would change. Both show methods return before
                            // calling here with those values.
                            switch (batteryModeNumber)
                            {
                                case BatteryModeNumber.Mobility:
                                    {
                                        sAIDetectModeMessage = Properties.Resources.String_AIDetectModeMobilityMessage_en;
                                        sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeMobilitySetMessage_en;
                                        sActionArgument = "mobility";
                                    }
                                    break;
                                case BatteryModeNumber.Balanced:
                                    {
                                        sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBalancedMessage_en;
                                        sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBalancedSetMessage_en;
                                        sActionArgument = "balanced";
                                    }
                                    break;
                                case BatteryModeNumber.Battery:
                                    {
                                        sAIDetectModeMessage = Properties.Resources.String_AIDetectModeBatteryMessage_en;
                                        sMessageAfterSetBatteryMode = Properties.Resources.String_AIDetectModeBatterySetMessage_en;
                                        sActionArgument = "battery";
                                    }
                                    break;
                            }
                            break;

                    }

                }
                #endregion
            }
            catch (Exception ex)
            {
                // Exceptions are only logged here, and the calling show method goes on to build
                // its toast.
                WriteLog("InfoToast", "Exception", "UpdateToastXML_PELRAVELCenterPro", ex.ToString());
            }
        }

        /// <summary>
        /// Handles a click on either toast. A mode word from the Yes button is written to
        /// ToastAICharger and followed by the got-it toast, while "no" and "gotit" both write
        /// close_toast. An empty argument, as a click on the toast body gives here since the toast
        /// element sets no launch value, writes a value that the log text describes as a request to
        /// show the UI. Any other argument does nothing.
        /// </summary>
        private static void ToastActivated(ToastNotification sender, object e)
        {
            try
            {
                // The event passes a plain object, so a failed cast is caught and logged like any
                // other error.
                ToastActivatedEventArgs args = (ToastActivatedEventArgs)e;
                WriteLog("InfoToast", "Log", "ToastActivated", "Argument :" + args.Arguments);

                string sArg = args.Arguments;

                // The comparisons are exact and case-sensitive, matching the lowercase words set
                // by the string-update method.
                if (sArg== "mobility")
                {
                    // This write goes through the named-pipe client, not this class's own
                    // WriteRegistry, and stores the mode word itself as the value.
                    NamedPipeClientLib.NativeNamedPipeClient.WriteRegistry(NamedPipeClientLib.NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM[UI_Platform], "ToastAICharger", sArg);
                    WriteLog("InfoToast", "Log", "ToastActivated", "User click yes button. Change ToastAICharger to the suggested mode : " + sArg);
                    // Showing the next toast from inside this handler reruns the string-update
                    // method, which sets sActionArgument to the same word again.
                    ShowAIChargerToastGotIt_PELRAVELCenterPro(BatteryModeNumber.Mobility);
                }                
                else if (sArg == "balanced")
                {
                    NamedPipeClientLib.NativeNamedPipeClient.WriteRegistry(NamedPipeClientLib.NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM[UI_Platform], "ToastAICharger", sArg);
                    WriteLog("InfoToast", "Log", "ToastActivated", "User click yes button. Change ToastAICharger to the suggested mode : " + sArg);
                    ShowAIChargerToastGotIt_PELRAVELCenterPro(BatteryModeNumber.Balanced);
                }
                else if (sArg == "battery")
                {
                    NamedPipeClientLib.NativeNamedPipeClient.WriteRegistry(NamedPipeClientLib.NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM[UI_Platform], "ToastAICharger", sArg);
                    WriteLog("InfoToast", "Log", "ToastActivated", "User click yes button. Change ToastAICharger to the suggested mode : " + sArg);
                    ShowAIChargerToastGotIt_PELRAVELCenterPro(BatteryModeNumber.Battery);
                }
                else if (sArg == "no" || sArg == "gotit")
                {
                    // The decline button on the suggestion toast and the only button on the got-it
                    // toast end the exchange with the same close value.
                    NamedPipeClientLib.NativeNamedPipeClient.WriteRegistry(NamedPipeClientLib.NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM[UI_Platform], "ToastAICharger", "close_toast");
                    WriteLog("InfoToast", "Log", "ToastActivated", "User click no/gotit button. Change ToastAICharger to close_toast to close application");
                }
                else if (sArg == "")
                {
                    // Written only for an exactly empty argument; this is the single answer that
                    // does not close the exchange or set a mode.
                    NamedPipeClientLib.NativeNamedPipeClient.WriteRegistry(NamedPipeClientLib.NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM[UI_Platform], "ToastAICharger", "pelravel-bc");
                    WriteLog("InfoToast", "Log", "ToastActivated", "User click toast UI. Change ToastAICharger to pelravel-bc to show UI");
                }

            }
            catch (Exception ex)
            {
                WriteLog("InfoToast", "Exception", "ToastActivated", ex.ToString());
            }
        }

        /// <summary>
        /// Dismissal handler for the suggestion toast only. The user's close button ends the
        /// exchange at once; any other dismissal, such as a time-out, leaves the toast queued and
        /// takes the counting path.
        /// </summary>
        private static void ToastAIChargerDismissed(ToastNotification sender, ToastDismissedEventArgs e)
        {
            try
            {
                // The flag starts false, so a first dismissal that is not the user's only
                // sets it to true and writes nothing; the next dismissal finds it true and writes
                // close_toast.
                if (bAIChargerToastInQueueBox || e.Reason == ToastDismissalReason.UserCanceled)
                {
                    NamedPipeClientLib.NativeNamedPipeClient.WriteRegistry(NamedPipeClientLib.NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM[UI_Platform], "ToastAICharger", "close_toast");
                    WriteLog("InfoToast", "Log", "ToastAIChargerDismissed", "User click right-top cancel button. Change ToastAICharger to close_toast to close application");
                }
                else
                {
                    bAIChargerToastInQueueBox = true;
                }
            }
            catch (Exception ex)
            {
                WriteLog("InfoToast", "Exception", "ToastAIChargerDismissed", ex.ToString());
            }
        }

        /// <summary>
        /// Dismissal of the got-it toast writes close_toast at once, with no counting flag, so the
        /// first dismissal already ends the exchange.
        /// </summary>
        private static void ToastGotItDismissed(ToastNotification sender, ToastDismissedEventArgs e)
        {
            try
            {
                NamedPipeClientLib.NativeNamedPipeClient.WriteRegistry(NamedPipeClientLib.NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM[UI_Platform], "ToastAICharger", "close_toast");
                WriteLog("InfoToast", "Log", "ToastGotItDismissed", "User click right-top cancel button. Change ToastAICharger to close_toast to close application");
            }
            catch (Exception ex)
            {
                WriteLog("InfoToast", "Exception", "ToastGotItDismissed", ex.ToString());
            }
        }

        /// <summary>
        /// Writes a value under HKLM ("LM") or HKCU ("CU"), opening the key for writing and
        /// creating it when absent, then reads the value back to confirm. It returns true only when
        /// the read-back text equals the written text ignoring case, so writing "Battery" and
        /// reading "BATTERY" counts as success. Any other root string leaves the key null and
        /// returns false, and exceptions are logged and return false.
        /// </summary>
        private static bool WriteRegistry(string sRoot, string sKeyName, string sValueName, string sNewValue, RegistryValueKind valueKind = RegistryValueKind.String)
        {
            bool bRet = false;
            try
            {
                RegistryKey rk = null;
                switch (sRoot)
                {
                    case "LM":
                        rk = Registry.LocalMachine.OpenSubKey(sKeyName, true);
                        if (rk == null)
                            rk = Registry.LocalMachine.CreateSubKey(sKeyName, true);
                        break;
                    case "CU":
                        rk = Registry.CurrentUser.OpenSubKey(sKeyName, true);
                        if (rk == null)
                            rk = Registry.CurrentUser.CreateSubKey(sKeyName, true);
                        break;
                }

                if (rk != null)
                {
                    // Uses the given kind, which defaults to String, for the stored value.
                    rk.SetValue(sValueName, sNewValue, valueKind);
                    // The check compares ToString of whatever GetValue returns, so for a
                    // non-string kind it compares that text form against the input text.
                    if (rk.GetValue(sValueName).ToString().ToUpper() == sNewValue.ToUpper())
                        bRet = true;
                    else
                        bRet = false;
                }
                else
                {
                    bRet = false;
                }

            }
            catch (Exception ex)
            {
                WriteLog("InfoToast", "Exception", "WriteRegistry", ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Reports whether a named value exists under a key, and returns false for a missing key,
        /// an unknown root or any error. The "LM" branch opens the key in the process's default
        /// registry view.
        /// </summary>
        private static bool RegistryExisted(string sRoot, string sKeyName, string sValueName)
        {
            try
            {
                RegistryKey rk = null;
                switch (sRoot)
                {
                    case "LM":
                        rk = Registry.LocalMachine.OpenSubKey(sKeyName);
                        break;
                    case "CU":
                        // The "CU" branch opens the 64-bit view of HKCU, but only looks up the key
                        // on a 64-bit OS. On a 32-bit OS, rk stays null and the result is false.
                        RegistryKey rkHKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                        if (Environment.Is64BitOperatingSystem)
                        {
                            rk = rkHKCU.OpenSubKey(sKeyName);
                        }
                        break;
                }
                using (rk)
                {
                    if (rk != null)
                    {
                        // Enumerable.Contains with default string equality is case-sensitive, so
                        // sValueName must match the stored spelling exactly.
                        return rk.GetValueNames().Contains(sValueName);
                    }
                    else
                    {
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                WriteLog("InfoToast", "Exception", "RegistryExisted", ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// Reads a value as text from HKLM or HKCU with read-only access. It returns an empty
        /// string when the key is missing, the root is unknown or any step throws. A missing value
        /// makes GetValue return null, and the exception from calling ToString on it is caught and
        /// logged, so the caller again gets an empty string.
        /// </summary>
        private static string ReadRegistry(string sRoot, string sKeyName, string sValueName)
        {
            string sValue = "";
            try
            {
                RegistryKey rk = null;
                switch (sRoot)
                {
                    case "LM":
                        rk = Registry.LocalMachine.OpenSubKey(sKeyName);
                        break;
                    case "CU":
                        rk = Registry.CurrentUser.OpenSubKey(sKeyName);
                        break;
                }

                using (rk)
                {
                    if (rk != null)
                    {
                        // ToString turns a DWORD into its decimal text, so a stored 1036 comes back
                        // as "1036", which the language parser can read.
                        sValue = rk.GetValue(sValueName).ToString();

                    }
                    else
                    {
                        sValue = "";
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("InfoToast", "Exception", "ReadRegistry", ex.ToString());
                sValue = "";
            }

            return sValue;
        }

        /// <summary>
        /// Appends one line per call in the form time,module,type,function,text, with the time to
        /// the millisecond in local time. An exception text from ex.ToString() may span several
        /// lines of the file. Every failure is swallowed, so logging never throws to its callers.
        /// </summary>
        public static void WriteLog(string sModule, string sLogType, string sFunction, string sLog)
        {
            try
            {
                // An empty message skips the prefix: the string becomes a newline and WriteLine
                // adds another, so the file only gains blank line breaks.
                if (sLog == "")
                {
                    sLog = "\n";
                }
                else
                {
                    // The fields are joined with plain commas and no quoting, in the order module,
                    // type, function, text.
                    sLog = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "," + sModule + "," + sLogType + "," + sFunction + "," + sLog;
                }

                // The writer is opened and closed on every call. Append mode creates the file when
                // it is missing, but not the folder above it.
                using (StreamWriter sw = new StreamWriter(m_sLogFile, true)) // true = append
                {
                    sw.WriteLine(sLog);
                }
            }
            catch
            {

            }
        }
    }

}
