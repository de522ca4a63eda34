using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Priredor {
    // The window. It reads the shared Connection and never speaks to the
    // network itself.
    public sealed partial class MainWindow : Form {
        const string LineChecking = "正在核对线路…";
        const int UsageRowHeight = 36;

        readonly ListRow threadsRow;
        ListCard threadsCard;
        bool supportOff;
        bool supportCanReply;
        bool supportReading;
        bool supportStarted;
        List<SupportTicket> supportTickets;
        string supportAccount;
        string supportHint;
        System.Windows.Forms.Timer supportTimer;
        internal readonly List<long> SupportPosted;
        bool supportFeedbackOff;
        Task<bool> supportRead;
        bool supportPreview;
        string supportHelpPeer;
        bool supportChecking;

        readonly Connection link;
        readonly LaunchPrefs launch;
        readonly Panel head;
        readonly Panel foot;
        readonly PictureBox logo;
        readonly Segmented tabs;
        readonly Badge badge;
        readonly FlatButton repairLink;
        readonly FlatButton helpLink;
        readonly FlatButton settingsLink;
        readonly FlatButton ticketLink;
        readonly FlatButton survivalLink;
        readonly FlatButton updateLink;
        readonly Label version;
        readonly Panel connectPage;
        readonly Panel phonePage;
        readonly Panel accountPage;
        readonly Panel loginPage;
        readonly Banner banner;
        readonly DirectStrip directStrip;
        readonly StatusCard status;
        readonly ExitCard exitCard;
        readonly Card scopeCard;
        readonly Card linesCard;
        readonly Segmented scope;
        readonly Label appsText;
        readonly FlatButton manageApps;
        readonly Label lineHint;
        readonly List<LineRow> lineRows;
        readonly CurrentLine lineCard;
        readonly Panel linesPage;
        readonly FlatButton linesBack;
        readonly Label linesTitle;
        readonly Dictionary<string, Label> lineGroups;
        bool picking;
        string lineCountry;
        string shownCountry;
        string pageKey;
        string countryBarKey;
        string moreTitle;
        bool linesExpanded;
        LinePageLayout page;
        Dictionary<string, string> pageGroups;
        List<string> pageRows;
        Segmented countryBar;
        readonly Panel countryStrip;
        readonly FlatButton countryMenu;
        readonly FlatButton showAll;
        readonly Card qrCard;
        readonly Card vipSteps;
        readonly GoldHero hero;
        readonly FlowSteps flowSteps;
        readonly Label vipNote;
        readonly PictureBox qr;
        readonly Label qrNote;
        readonly Steps steps;
        readonly FlatButton retryPhone;
        readonly ListRow copySub;
        readonly ListRow saveQR;
        readonly ListRow resetPhone;
        ListCard phoneActions;
        ListCard phoneReset;
        ListCard accountInfo;
        ListCard accountActions;
        ListCard accountSignOut;
        readonly Label phoneNote;
        readonly Segmented phoneOS;
        bool phoneAndroid;
        readonly ListRow phoneHelp;
        readonly Card accountHead;
        readonly Label email;
        readonly Badge accountBadge;
        readonly TrafficCard trafficCard;
        readonly DevicesCard devicesCard;
        readonly KvRow planRow;
        readonly KvRow expiryRow;
        readonly KvRow trafficRow;
        readonly KvRow ipRow;
        readonly KvRow deviceRow;
        readonly KvRow phoneRow;
        readonly ListRow extraRow;
        readonly ListRow packRow;
        readonly ListRow changeIPRow;
        readonly ListRow renewRow;
        readonly ListRow ordersRow;
        readonly ListRow passwordRow;
        readonly ListRow feedbackRow;
        readonly ListRow supportRow;
        readonly ListRow signOutRow;
        readonly Label accountNote;
        readonly Label loginTitle;
        readonly Label loginLead;
        readonly Segmented loginMode;
        readonly InputBox loginEmail;
        readonly InputBox loginCode;
        readonly InputBox loginPassword;
        readonly InputBox loginConfirm;
        readonly FlatButton sendCode;
        readonly FlatButton loginSubmit;
        readonly FlatButton fxisvLogin;
        CancellationTokenSource fxisvCancel;
        readonly Label loginMessage;
        readonly FlatButton forgotLink;
        readonly FlatButton backLink;
        readonly FlatButton loginSupport;
        readonly Label loginSupportLead;
        readonly Label loginHint;
        readonly Label loginNote;
        readonly Card loginCard;
        readonly PictureBox loginLogo;
        readonly Label loginTagline;
        readonly Label emailHint;
        readonly Label confirmHint;
        readonly RuleLine ruleLength;
        readonly RuleLine ruleKinds;
        readonly Card gift;
        string loginModeName;
        bool loginError;
        bool loginMessageShown;
        public MainTab Tab;
        string keyPending;
        readonly System.Windows.Forms.Timer heartbeat;
        readonly System.Windows.Forms.Timer retry;
        readonly System.Windows.Forms.Timer netSettle;
        string networkSignature;
        bool networkUp;
        readonly RecoveryGate recovery;
        readonly WakeClock wakeClock;
        readonly NotifyIcon tray;
        bool exiting;
        bool trialNudged;
        readonly HashSet<string> trialEndedChecked;
        readonly HashSet<string> trialEndedRefreshed;
        bool trialEndedAsking;
        bool trialEndedBalloon;
        internal Func<string, string> FreeLineAnswer;
        internal Func<string, bool> TrialEndedAnswer;
        internal Action<Form> PreviewDialog;
        bool quitting;
        bool quitReady;
        bool claudeClosedForQuit;
        string closingNote;
        string disconnectNote;
        Action balloonAction;
        DateTime balloonShown;
        List<KnownAIApps.Found> aiApps;
        DateTime claudeSignInChecked;
        bool updateOffered;
        bool updating;
        string updateRequired;
        bool repairOffered;
        public bool AutoStarted;
        public string PendingLink;
        bool linksReady;
        Dialog ticketDialog;
        string ticketNext;
        bool ticketRunning;
        string lineNote;
        int lineNoteSeq;
        LinePickFlow linePick;
        readonly System.Windows.Forms.Timer guard;
        bool guardBusy;
        readonly HashSet<string> guardWarned;
        readonly HashSet<string> guardCatalog;
        DirectBarLook directLook;
        DirectBarLook directOffer;
        DirectBarLook directGuide;
        readonly System.Windows.Forms.Timer directTimer;
        List<DirectApps.Found> directFound;
        int settingsPage;
        readonly ListRow cardRow;
        internal List<PlanOption> planOptions;
        internal int planDays;
        internal int dedicatedFree;
        Dialog waitDialog;
        Label waitStatus;
        string waitOrder;
        string waitURL;
        PlanOption waitOption;
        DateTimeOffset waitDeadline;
        ClaudeAccounts claude;
        ClaudeSignIn claudeSignIn;
        bool claudeBusy;
        bool claudeAddNext;
        string claudeNote;
        ClaudeLineBlock claudeLineBlock;
        string claudeWaiting;
        ClaudeSessionSettings claudeSessions;
        readonly ClaudeSessionLedger sessionLedger;
        bool claudeShowSessions;
        readonly Card claudeSessionsCard;
        readonly ToggleSwitch claudeUnify;
        readonly ToggleSwitch claudeTerminalFollow;
        readonly FlatButton claudeCarry;
        readonly FlatButton claudeSessionsHelp;
        bool claudeShowMissing;
        bool claudeShowAdopt;
        bool claudeShowAdd;
        readonly Panel claudePage;
        string claudeBound;
        string claudeRegionLine;
        readonly Card claudeRegion;
        bool claudeShowRegion;
        readonly Card claudeFree;
        bool claudeShowFree;
        readonly Card claudeIntro;
        readonly Card claudeMissing;
        readonly Card claudeAdoptCard;
        readonly Steps claudeSteps;
        readonly FlatButton claudeIntroHelp;
        bool claudeShowSteps;
        List<ClaudeCheck> claudeChecks;
        readonly ClaudeChecksView claudeChecksView;
        readonly Label claudeFlashLabel;
        string claudeFlashText;
        System.Windows.Forms.Timer claudeFlashTimer;
        double claudeFlashAt;
        readonly FlatButton claudeDownload;
        readonly FlatButton claudeAdopt;
        readonly FlatButton claudeAdd;
        readonly Label claudeNoteLabel;
        readonly List<ClaudeRow> claudeRows;
        readonly FlatButton claudeSK;
        readonly Card claudeUsageCard;
        string claudeUsageKey;
        bool claudeShowUsage;
        bool claudeUsageAsking;
        ClaudeUsageShown claudeUsage;
        DateTime claudeUsageAsked;
        readonly Card claudeSKCard;
        bool claudeShowSK;
        bool claudeShowSKCard;
        string claudeSKReminder;
        Dictionary<string, ClaudeSKEntry> claudeSKCache;
        ClaudeProgress claudeProgress;
        readonly ClaudeProgressView claudeProgressView;
        System.Windows.Forms.Timer claudeProgressHide;
        bool claudeIdleBusy;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
        static extern bool IsWindowEnabled(IntPtr hwnd);

        void BuildSupportThreads() {
            // The card has no title and holds only the threads row. It starts hidden until
            // RefreshSupportHint decides whether support is shown.
            threadsCard = new ListCard(null, new Control[] { threadsRow });
            threadsCard.Visible = false;
            accountPage.Controls.Add(threadsCard);
            threadsRow.Click += delegate { ShowSupportThreads(); };
        }

        int LayoutSupportThreads(int x, int y, int w) {
            // While the card is hidden or not yet built, it takes no space and y comes back
            // unchanged.
            if (threadsCard == null || !SupportShown) return y;
            threadsCard.Location = new Point(x, y);
            // The card is arranged with 44-pixel rows and followed by a scaled 10-point gap. The
            // returned value is the y where the next card starts.
            return y + threadsCard.Arrange(w, 44) + S(10f);
        }

        /// <summary>
        /// Signed in means the connection phase is not zero and the state holds a non-empty token.
        /// A state with an empty token counts as signed out.
        /// </summary>
        bool SupportSignedIn {
            get { return link.Phase != 0 && link.State != null && !string.IsNullOrEmpty(link.State.Token); }
        }

        bool SupportShown {
            // supportOff hides the support entry even for a signed-in customer.
            get { return SupportSignedIn && !supportOff; }
        }

        string SupportCustomer {
            // This never returns null. It returns "" when there is no state or no customer ID, so
            // equality checks against it stay simple.
            get { return link.State == null ? "" : (link.State.CustomerID ?? ""); }
        }

        Task<bool> LoadSupportThreads() {
            // In preview the threads are already set in memory, so this reports success without
            // reading anything.
            if (supportPreview) return Task.FromResult(true);
            // Callers that arrive while a read is still running get that same task back, so only
            // one read of the threads is ever in flight.
            if (supportReading && supportRead != null && !supportRead.IsCompleted) return supportRead;
            supportRead = ReadSupportThreads();
            return supportRead;
        }

        void RefreshSupportHint() {
            if (threadsCard == null) return;
            bool shown = SupportShown;
            // A reply counts as new only while the stored hint equals the current customer ID.
            // This means a hint left over from another account never shows a badge or dot to this
            // one.
            bool fresh = shown && supportHint != null && supportHint == SupportCustomer;
            // The account page is laid out again only when the card's visibility actually flips,
            // not on every refresh.
            if (threadsCard.Visible != shown) {
                threadsCard.Visible = shown;
                LayoutAccount();
            }
            string sub = fresh ? "客服回复了你，点开看看" : "看客服回复，接着说";
            string tag = fresh ? "新回复" : null;
            // The row is repainted only when its text or tag changes. AccessibleName follows the
            // same fresh state, so screen readers announce the new reply too.
            if (threadsRow.Sub != sub || threadsRow.TagText != tag) {
                threadsRow.Sub = sub;
                threadsRow.TagText = tag;
                threadsRow.AccessibleName = fresh ? "我的反馈，新回复" : "我的反馈";
                threadsRow.Invalidate();
            }
            // Dot index 3 marks one tab of the segmented control. -1 clears the dot.
            int dot = fresh ? 3 : -1;
            if (tabs.Dot != dot) {
                tabs.Dot = dot;
                tabs.Invalidate();
            }
            // This reloads the threads only when the signed-in customer differs from the one last
            // loaded, after support has started, and while no read is running. supportAccount is
            // set before the load starts, so repeated refreshes for the same customer never
            // trigger a second load.
            if (shown && supportStarted && !supportReading && supportAccount != SupportCustomer) {
                supportAccount = SupportCustomer;
                LoadSupportThreads();
            }
        }

        /// <summary>
        /// The hint and the loaded account are both set to the current customer. The view therefore
        /// shows the new-reply state at once, and the reload check in RefreshSupportHint sees no
        /// account change and starts no read.
        /// </summary>
        internal void PreviewSupport(List<SupportTicket> tickets, bool canReply) {
            supportPreview = true;
            supportTickets = tickets;
            supportCanReply = canReply;
            supportAccount = SupportCustomer;
            supportHint = SupportCustomer;
            RefreshSupportHint();
        }

        internal void PreviewSupportThread(long id) {
            ShowSupportThread(id, "", false);
        }

        internal bool SupportThreadsOn {
            get { return SupportShown; }
        }

    }

}
