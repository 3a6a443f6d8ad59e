/*
 * Puts the interface into English by rewriting Hebrew source strings with a fixed table of
 * substring replacements. T picks between paired literals, and Translate rewrites free text. Apply
 * walks a WPF element tree and pushes translated text and left-to-right layout into titles,
 * tooltips, text blocks, content, headers and automation names. The static constructor fixes the
 * language and sorts the table once, before any member runs. Every member checks Hebrew first and
 * does nothing in Hebrew mode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace EllaRel.Windows
{
    internal static class L
    {
        /// <summary>
        /// Set only in the static constructor, so it is fixed for the whole process; the
        /// constructor sets it to false.
        /// </summary>
        public static readonly bool Hebrew;
        /// <summary>
        /// Hebrew-to-English pairs sorted by descending key length, which Translate depends on.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] replacements;

        public static FlowDirection Flow
        {
            get { return Hebrew ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; }
        }

        /// <summary>
        /// Call sites pass both texts together, so this simple choice needs no lookup in the
        /// replacement table.
        /// </summary>
        public static string T(string he, string en)
        {
            return Hebrew ? he : en;
        }

        public static FlowDirection ContentFlow(string value)
        {
            // Scans for any character in code points 1424 to 1535 (U+0590 to U+05FF, the Unicode
            // Hebrew block). One such character makes the whole string right-to-left, so an
            // English sentence with one Hebrew name is laid out right-to-left; null or empty text
            // is left-to-right.
            if (string.IsNullOrEmpty(value) || !value.Any(ch => ch >= 1424 && ch <= 1535))
            {
                return FlowDirection.LeftToRight;
            }
            return FlowDirection.RightToLeft;
        }

        /// <summary>
        /// Matches substrings, not whole strings, so composed text such as a fixed prefix followed
        /// by a computer name is handled, and text with no known key comes back unchanged.
        /// </summary>
        public static string Translate(string value)
        {
            if (Hebrew || string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Longest keys are replaced first. The Hebrew for "Offline" contains the Hebrew for
            // "Online", so it must be rewritten before the shorter key. Otherwise the result would
            // be a Hebrew word followed by "Online".
            foreach (KeyValuePair<string, string> replacement in replacements)
            {
                value = value.Replace(replacement.Key, replacement.Value);
            }
            return value;
        }

        public static void Apply(DependencyObject root)
        {
            // The set is shared by the whole walk, so each node is handled once even when it is
            // reachable through both the visual and the logical tree.
            Apply(root, new HashSet<DependencyObject>());
        }

        /// <summary>
        /// Recursive worker. Its depth follows the depth of the element tree.
        /// </summary>
        private static void Apply(DependencyObject root, HashSet<DependencyObject> visited)
        {
            // A false result from Add means the node was already visited, which also stops cycles
            // between the two trees.
            if (Hebrew || root == null || !visited.Add(root))
            {
                return;
            }
            FrameworkElement element = root as FrameworkElement;
            if (element != null)
            {
                // Only elements explicitly set to right-to-left are flipped. Children that inherit
                // flow direction follow their parent.
                if (element.FlowDirection == FlowDirection.RightToLeft)
                {
                    element.FlowDirection = FlowDirection.LeftToRight;
                }
                // Only string tooltips are rewritten; tooltip objects are reached, if at all,
                // through the tree walk.
                if (element.ToolTip is string)
                {
                    element.ToolTip = Translate((string)element.ToolTip);
                }
                // Screen-reader names are translated as well, so accessibility text matches the
                // visible text.
                string automationName = AutomationProperties.GetName(element);
                if (!string.IsNullOrEmpty(automationName))
                {
                    AutomationProperties.SetName(element, Translate(automationName));
                }
            }
            // Window.Title is null-safe here because Translate returns null or empty input as it
            // is.
            Window window = root as Window;
            if (window != null)
            {
                window.Title = Translate(window.Title);
            }
            TextBlock textBlock = root as TextBlock;
            // Bound text is skipped because setting Text locally would replace the binding. The
            // value is written back only when it changed, which avoids needless property changes.
            if (textBlock != null && !BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty))
            {
                string text = Translate(textBlock.Text);
                if (text != textBlock.Text)
                {
                    textBlock.Text = text;
                }
            }
            // Window, Button, Label and other ContentControls are covered here when their content
            // is a plain string; non-string content is reached by the tree walk.
            ContentControl contentControl = root as ContentControl;
            if (contentControl != null && contentControl.Content is string)
            {
                contentControl.Content = Translate((string)contentControl.Content);
            }
            // Menu items and other HeaderedItemsControls keep their caption in Header rather than
            // Content.
            HeaderedItemsControl headeredItems = root as HeaderedItemsControl;
            if (headeredItems != null && headeredItems.Header is string)
            {
                headeredItems.Header = Translate((string)headeredItems.Header);
            }
            // Expanders, tab items and other HeaderedContentControls also carry a Header that
            // needs its own check.
            HeaderedContentControl headeredContent = root as HeaderedContentControl;
            if (headeredContent != null && headeredContent.Header is string)
            {
                headeredContent.Header = Translate((string)headeredContent.Header);
            }
            // VisualTreeHelper throws for a DependencyObject that is neither a Visual nor a
            // Visual3D, so other nodes, such as content elements, are walked only through the
            // logical tree.
            if (root is Visual || root is Visual3D)
            {
                // The child count is read again on each pass, which is cheap and follows the live
                // tree.
                for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
                {
                    Apply(VisualTreeHelper.GetChild(root, index), visited);
                }
            }
            // Logical children can be plain strings or other objects, so only DependencyObjects
            // are visited; string content has already been handled through its parent above.
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                DependencyObject dependencyChild = child as DependencyObject;
                if (dependencyChild != null)
                {
                    Apply(dependencyChild, visited);
                }
            }
        }

        /// <summary>
        /// Runs once before any use of L, so replacements is always sorted by the time Translate or
        /// Apply runs.
        /// </summary>
        static L()
        {
            // Fixing the language here makes T return the English text and Flow return
            // left-to-right for the whole run.
            Hebrew = false;
            // Keys must be unique. A repeated key makes the collection initializer throw, which
            // fails type initialization and breaks every later use of L. Keys with leading or
            // trailing spaces or newlines match only text that carries the same spacing.
            Dictionary<string, string> texts = new Dictionary<string, string>
            {
                { "לתמיכה עם אישור בכל חיבור: פתחו הוספת מחשב והשאירו את Unattended לא מסומן. הזינו את קוד הפריסה ב-Agent במחשב היעד. בקשת החיבור תציג את זהות המתחבר ותדרוש אישור מקומי.\n\nזו פריסה עם Agent מותקן, לא כלי SOS זמני ללא התקנה.", "For attended support, open Add computer and leave Unattended unchecked. Enter the deployment code in the Agent on the target computer. The request will show the connecting account and require local approval.\n\nThis installs the Agent; it is not a temporary install-free SOS tool." },
                { "ברירת המחדל דורשת אישור בכל חיבור.\nלגישה ללא אישור נדרשת גם הסכמה מפורשת ב-Agent בזמן הרישום. ניתן לבטל אותה במחשב היעד. אין גישה לפני כניסה ל-Windows או למסך נעילה.", "The default requires approval for every connection.\nUnattended access also requires explicit consent in the Agent during enrollment and can be disabled on the target computer. Lock-screen and pre-sign-in access are not supported." },
                { "F5 — רענון מחשבים\nCtrl+F — חיפוש\nEnter / לחיצה כפולה — התחברות\nF11 — מסך מלא בחלון השליטה\nCtrl+Alt+Shift+Q — ניתוק\n\nהחלפת מסך, איכות, צ׳אט ולוח העתקה דורשים Agent עדכני.", "F5 — Refresh computers\nCtrl+F — Search\nEnter / double-click — Connect\nF11 — Full screen\nCtrl+Alt+Shift+Q — Disconnect\n\nDisplay switching, quality, chat and clipboard require an up-to-date Agent." },
                { "Connect Windows 0.16 preview · Agent 0.14 preview\n\nגישה למחשבים מורשים בלבד.\nה-Agent פועל לאחר כניסת משתמש ל-Windows. אין גישה למסך נעילה, UAC או לפני כניסה.\n\nגרסה זו מוסיפה זיהוי שפת מערכת ופרופילי תמונה משופרים.", "Connect Windows 0.16 preview · Agent 0.14 preview\n\nAccess authorized computers only.\nThe Agent runs after Windows sign-in. Lock-screen, UAC and pre-sign-in access are not supported.\n\nThe interface uses English, with improved display profiles." },
                { "מסך ראשי · תצוגה מותאמת לחלון · F11 למסך מלא · Ctrl+Alt+Shift+Q לניתוק", "Primary display · Fit to window · F11 for full screen · Ctrl+Alt+Shift+Q to disconnect" },
                { "בקשת החיבור נשלחה.\nאם נדרש אישור לפי מדיניות הפריסה, אשרו בחלון ה-Agent.", "Connection request sent.\nIf the deployment policy requires approval, approve it in the Agent window." },
                { "אין עדיין מחשבים\nלחצו על הוספת מחשב, צרו קוד פריסה והזינו אותו ב-Agent.", "No computers yet\nSelect Add computer, create a deployment code and enter it in the Agent." },
                { "אין תוצאות\nנסו שם אחר או בטלו את הסינון.", "No results\nTry another name or clear the filters." },
                { "השינוי מנתק חיבורים מרחוק וכניסות ממכשירים אחרים. אינו משנה את סיסמת Windows.", "This change signs out other devices and ends active remote sessions. It does not change the Windows password." },
                { "הכניסה הצליחה, אבל לא ניתן לשמור את פרטי הכניסה במחשב.", "Signed in, but the credentials could not be saved on this computer." },
                { "לא ניתן למחוק את הפרטים השמורים. בדקו הרשאות לתיקיית ההעדפות.", "Saved credentials could not be removed. Check access to the preferences folder." },
                { "ללא אישור בכל חיבור — בכפוף להפעלה מקומית", "Unattended — requires local enrollment" },
                { "קבוצה בארגון הנוכחי · בחרו או הקלידו קבוצה חדשה", "Group in the current organization · choose or enter a new group" },
                { "שם לתצוגה (לא משנה את שם Windows)", "Display name (does not change the Windows device name)" },
                { "איכות תמונה · מהיר עד 1280p / מאוזן עד 1920p / חד עד 2560p", "Image quality · Fast up to 1280p / Balanced up to 1920p / Sharp up to 2560p" },
                { "משתמש מחשב היעד שלח טקסט. לחצו קבלת טקסט בצ׳אט כדי להעתיק אותו.", "The remote user sent text. Select Receive text in chat to copy it." },
                { "לא דווח — נדרש Agent מעודכן", "Not reported — an updated Agent is required" },
                { "זמן מאז הפעלת המערכת (שניות)", "System uptime (seconds)" },
                { "גישה ללא אישור מופעלת מקומית", "Unattended access enabled locally" },
                { "פרטי מחשב · שינוי שם וקבוצה", "Computer details · rename and move" },
                { "יצירת קוד פריסה ובחירת מדיניות חיבור", "Create a deployment code and select a connection policy" },
                { "הפרטים נשמרים בהצפנה עבור משתמש Windows הנוכחי.", "Credentials are encrypted for the current Windows user." },
                { "אין קשר לשרת. בדקו שהוא פועל ושהכתובת והתעודה נכונות.", "Cannot reach the server. Check the address, network and certificate." },
                { "הזינו כתובת שרת HTTPS, או HTTP במחשב המקומי בלבד.", "Enter an HTTPS server address, or HTTP for localhost only." },
                { "טביעת האצבע צריכה להכיל 64 תווים הקסדצימליים.", "The certificate fingerprint must contain 64 hexadecimal characters." },
                { "הסיסמה עודכנה. בכניסה הבאה השתמשו בסיסמה החדשה.", "Password updated. Use the new password the next time you sign in." },
                { "אין ארגון פעיל עם מכסה פנויה. פנו למנהל המערכת.", "No active organization has an available seat. Contact the administrator." },
                { "הקוד הועתק. הזינו אותו ב-Agent במחשב היעד.", "Code copied. Enter it in the Agent on the target computer." },
                { "לא ניתן להעתיק כרגע. סמנו את הקוד והעתיקו ידנית.", "Copy is unavailable. Select the code and copy it manually." },
                { "החשבון השתנה. סגרו את החלון והיכנסו מחדש.", "The account changed. Close this window and sign in again." },
                { "בחרו ארגון והזינו שם קבוצה.", "Select an organization and enter a group name." },
                { "הזינו סיסמה חדשה באורך 10 תווים לפחות.", "Enter a new password with at least 10 characters." },
                { "הסיסמאות החדשות אינן תואמות.", "The new passwords do not match." },
                { "תמונת המסך גדולה מהגודל הנתמך", "The screen image exceeds the supported size" },
                { "החיבור הופסק עקב עומס קלט", "The connection stopped because the input queue was overloaded" },
                { "הקשר איטי — ממתין לתמונה עדכנית", "Slow connection — waiting for a current frame" },
                { "החיבור אושר — ממתין לתמונה הראשונה", "Connection approved — waiting for the first frame" },
                { "החיבור אושר — ממתין לתמונה", "Connection approved — waiting for a frame" },
                { "בדקו שהמחשב ער ושה-Agent פועל", "Check that the computer is awake and the Agent is running" },
                { "חיבור בהתאם למדיניות הפריסה", "Connection follows the deployment policy" },
                { "חיפוש מחשב או ארגון · Ctrl+F", "Search computer or organization · Ctrl+F" },
                { "טביעת תעודה פרטית · SHA-256 (אופציונלי)", "Private certificate SHA-256 fingerprint (optional)" },
                { "יצירת קוד חד־פעמי ל־24 שעות", "Create a one-time code valid for 24 hours" },
                { "הורדת חבילת Windows והמתקין", "Download the Windows package and installer" },
                { "עדכון Agent קיים שומר על הרישום ואינו דורש קוד חדש.", "Updating an existing Agent keeps its enrollment and does not require a new code." },
                { "1. התקינו Agent במחשב שאליו רוצים להתחבר.", "1. Install the Agent on the computer you want to access." },
                { "2. בחרו ארגון עם מקום פנוי וקבוצת יעד.", "2. Select an organization with an available seat and a target group." },
                { "לא ניתן למחוק את פרטי הכניסה הישנים מהדיסק. מחקו אותם מתפריט Account.", "The old credentials could not be removed from disk. Remove them from the Account menu." },
                { "החשבון השתנה. סגרו חלון זה.", "The account changed. Close this window." },
                { " תמונות/שנייה · בקשת תצוגה ", " frames/second · display request " },
                { " · לחצו על המסך להקלדה", " · select the screen to type" },
                { "ללא אישור בכל חיבור (Unattended)", "Unattended access" },
                { "שמור יוזר וסיסמה במחשב זה", "Remember email and password on this computer" },
                { "מחיקת פרטי כניסה שמורים", "Remove saved credentials" },
                { "ניהול לקוחות ומחשבים", "Manage customers and computers" },
                { "בחרו מחשב כדי להתחבר", "Select a computer to connect" },
                { "פעולות ופרטי מחשב", "Actions and computer details" },
                { "שמירת שם, קבוצה והערות", "Save name, group and notes" },
                { "רישום מחשב חדש", "Enroll a new computer" },
                { "הגדרות חיבור לשרת", "Server connection settings" },
                { "שינוי סיסמת החשבון", "Change account password" },
                { "שינוי סיסמת חשבון", "Change account password" },
                { "סיסמת חשבון Connect", "Connect account password" },
                { "סיסמה חדשה · לפחות 10 תווים", "New password · at least 10 characters" },
                { "אימות סיסמה חדשה", "Confirm new password" },
                { "סיסמה נוכחית", "Current password" },
                { "מועדפים בלבד", "Favorites only" },
                { "זמינים בלבד", "Online only" },
                { "פתיחת כל הקבוצות", "Expand all groups" },
                { "סגירת כל הקבוצות", "Collapse all groups" },
                { "אין חלונות שליטה פתוחים", "No remote-control windows are open" },
                { "מזעור החלון", "Minimize window" },
                { "הנחיות לתמיכה באישור המשתמש", "Attended support instructions" },
                { "יצירת קוד פריסה לתמיכה", "Create a support deployment code" },
                { "פתיחת החשבון באתר", "Open account in the portal" },
                { "קיצורי מקשים", "Keyboard shortcuts" },
                { "אודות Connect", "About Connect" },
                { "חיפוש מחשב או ארגון", "Search computer or organization" },
                { "הוספה או הסרה ממועדפים", "Add or remove from favorites" },
                { "התחברות למחשב הנבחר", "Connect to selected computer" },
                { "התחברות למחשב", "Connect to computer" },
                { "המחשב אינו זמין כרגע", "The computer is currently offline" },
                { "המחשב אינו זמין", "Computer is offline" },
                { "אין קשר לשרת · נסו לרענן. ", "Cannot reach the server · try refreshing. " },
                { "פרטי הכניסה השמורים נמחקו", "Saved credentials removed" },
                { "לא ניתן למחוק את פרטי הכניסה", "Saved credentials could not be removed" },
                { "לא ניתן לשמור מועדפים", "Favorites could not be saved" },
                { "הוספת מחשב · קוד פריסה", "Add computer · deployment code" },
                { "הוספת מחשב", "Add computer" },
                { "פרטי מחשב", "Computer details" },
                { "הגדרות מחשב · ", "Computer settings · " },
                { "שם Windows", "Windows device name" },
                { "מערכת הפעלה", "Operating system" },
                { "כתובת WAN", "WAN address" },
                { "כתובת LAN", "LAN address" },
                { "משתמש מחובר", "Signed-in user" },
                { "חוסר פעילות (שניות)", "Idle time (seconds)" },
                { "תחילת חיבור אחרון", "Last connection started" },
                { "סיום שדווח", "Reported connection end" },
                { "המשתמש שהתחבר", "Connecting user" },
                { "לא התקבל טקסט חדש.", "No new text was received." },
                { "הטקסט הועתק ללוח המקומי.", "Text copied to the local clipboard." },
                { "לוח ההעתקה תפוס. נסו שוב.", "The clipboard is busy. Try again." },
                { "יש להעתיק טקסט באורך של עד 16,000 תווים.", "Copy text up to 16,000 characters." },
                { "שליחת טקסט מלוח ההעתקה", "Send text from the clipboard" },
                { "קבלת טקסט שנשלח", "Receive sent text" },
                { "פתיחת היסטוריית הצ׳אט", "Open chat history" },
                { "הקלדת הודעה…", "Type a message…" },
                { "שליחת טקסט", "Send text" },
                { "העתקת קוד", "Copy code" },
                { "עדכון סיסמה", "Update password" },
                { "ניתוק החיבור", "Disconnect" },
                { "התאמה לחלון / תצוגת 100%", "Fit to window / 100% view" },
                { "תצוגת 100% עם גלילה", "100% view with scrolling" },
                { "החזרה להתאמה לחלון", "Return to fit-to-window" },
                { "יציאה ממסך מלא · F11", "Exit full screen · F11" },
                { "מסך מלא · F11", "Full screen · F11" },
                { "צפייה בלבד", "View only" },
                { "שולח בקשת חיבור…", "Sending connection request…" },
                { "מתכונן לחיבור", "Preparing to connect" },
                { "ממתין למחשב הנשלט", "Waiting for the remote computer" },
                { "מתחבר אל ", "Connecting to " },
                { "מתחבר…", "Signing in…" },
                { "השליטה מושהית", "Control paused" },
                { "התחברות מחדש", "Reconnect" },
                { "החיבור נותק באמצעות קיצור מקשים", "Disconnected with keyboard shortcut" },
                { "החיבור הסתיים", "Connection ended" },
                { "החיבור נותק", "Disconnected" },
                { "החלון נסגר", "Window closed" },
                { "החיבור אינו פעיל", "Connection is not active" },
                { "מחליף מסך…", "Switching display…" },
                { "בחירת מסך", "Select display" },
                { "מסך ראשי", "Primary display" },
                { "אישור בכל חיבור", "Approval required for every connection" },
                { "ללא אישור בכל חיבור", "Unattended access" },
                { "לוח העתקה", "Clipboard" },
                { "צ׳אט · הודעה חדשה", "Chat · new message" },
                { "צ׳אט · התקבל טקסט", "Chat · text received" },
                { "צ׳אט · ", "Chat · " },
                { "מחשב היעד: ", "Remote computer: " },
                { "אני: ", "Me: " },
                { "שם לתצוגה", "Display name" },
                { "קבוצת יעד", "Target group" },
                { "הערות", "Notes" },
                { "מצב: ", "Status: " },
                { "מדיניות: ", "Policy: " },
                { "נראה לאחרונה: ", "Last seen: " },
                { "כתובת שרת: ", "Server address: " },
                { "כתובת שרת", "Server address" },
                { "טביעת תעודת שרת", "Server certificate fingerprint" },
                { "אימייל", "Email" },
                { "סיסמה", "Password" },
                { "כניסה לחשבון", "Sign in" },
                { "המחשבים שלך, במרחק לחיצה", "Your computers, one click away" },
                { "Connect · כניסה", "Connect · Sign in" },
                { "Connect · מחשבים", "Connect · Computers" },
                { "חשבון", "Account" },
                { "תצוגה", "View" },
                { "רענון · F5", "Refresh · F5" },
                { "חיפוש · Ctrl+F", "Search · Ctrl+F" },
                { "ניקוי חיפוש", "Clear search" },
                { "מחשבים מוצגים", "computers shown" },
                { "זמינים", "online" },
                { "מועדפים", "Favorites" },
                { "לא זמין", "Offline" },
                { "זמין", "Online" },
                { "לא מחובר", "Offline" },
                { "מחובר", "Connected" },
                { "מחשב", "Computer" },
                { "מחשבים", "Computers" },
                { "התחברות", "Connect" },
                { "יציאה מהחשבון", "Sign out" },
                { "סגירת התוכנה", "Exit Connect" },
                { "פתיחת האתר", "Open portal" },
                { "תמיכה בהסכמה", "Attended support" },
                { "עזרה", "Help" },
                { "יציאה", "Exit" },
                { "חלונות", "Windows" },
                { "מהיר", "Fast" },
                { "מאוזן", "Balanced" },
                { "חד", "Sharp" },
                { "שליחה", "Send" },
                { "עודכן ב־", "Updated " },
                { "בתוקף עד ", "Valid until " },
                { " · לשימוש אחד בלבד.", " · one use only." },
                { "\nקבוצה: ", "\nGroup: " },
                { "\n3. הזינו את הקוד ב-Agent ואז רעננו את רשימת המחשבים.", "\n3. Enter the code in the Agent, then refresh the computer list." },
                { " מחשבים מוצגים · ", " computers shown · " },
                { " זמינים", " online" }
            };
            // Sorting by key length, longest first, makes longer phrases win over shorter keys
            // contained inside them. LINQ ordering is stable, so keys of equal length keep the
            // dictionary's enumeration order.
            replacements = texts.OrderByDescending(entry => entry.Key.Length).ToArray();
        }
    }
}
