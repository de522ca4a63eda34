/*
 * Holds the main window's state and builds it: the constructor creates the Connection with its
 * stored state, bridges and routing preferences, every page control, the tray icon with its menu
 * and the timers, then subscribes to system power and network events and to the Connection's
 * callbacks before calling Build() to lay things out. Timer ticks, power events and Connection
 * events all reach the window on the UI thread and end in async handlers such as Renew, GuardTick
 * or WhenTheComputerWakes. The support-threads row on the account page is added separately by
 * BuildSupportThreads. Its visibility, its new-reply tag and the dot on the account tab follow the
 * sign-in state through RefreshSupportHint. Reads of the support threads go through
 * LoadSupportThreads, which makes callers share one in-flight read.
 */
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
        /// <summary>
        /// Unlike threadsRow, the card is not readonly because BuildSupportThreads creates it after
        /// construction. It stays null until then, which is why LayoutSupportThreads and
        /// RefreshSupportHint both check it for null first.
        /// </summary>
        ListCard threadsCard;
        bool supportOff;
        bool supportCanReply;
        bool supportReading;
        bool supportStarted;
        List<SupportTicket> supportTickets;
        /// <summary>
        /// Customer ID whose support threads were last loaded or previewed. RefreshSupportHint
        /// compares it with the current customer to notice an account switch and start a new read.
        /// </summary>
        string supportAccount;
        /// <summary>
        /// Customer ID that the new-reply hint belongs to. The hint counts as fresh only while it
        /// equals the signed-in customer, so a hint left over from another account shows nothing.
        /// </summary>
        string supportHint;
        System.Windows.Forms.Timer supportTimer;
        internal readonly List<long> SupportPosted;
        bool supportFeedbackOff;
        /// <summary>
        /// The read currently in flight or last finished; LoadSupportThreads hands it back to a
        /// second caller instead of starting another read.
        /// </summary>
        Task<bool> supportRead;
        /// <summary>
        /// Once set by PreviewSupport, LoadSupportThreads stops reading and returns a finished true
        /// task, so preview tickets are not overwritten.
        /// </summary>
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
        /// <summary>
        /// These three start as empty objects rather than null, so code that reads the line page
        /// before its first layout does not need null checks.
        /// </summary>
        LinePageLayout page = new LinePageLayout();
        Dictionary<string, string> pageGroups = new Dictionary<string, string>();
        List<string> pageRows = new List<string>();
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
        /// <summary>
        /// Unlike guard, directTimer and supportTimer, the constructor creates this and retry
        /// without starting them.
        /// </summary>
        readonly System.Windows.Forms.Timer heartbeat;
        readonly System.Windows.Forms.Timer retry;
        readonly System.Windows.Forms.Timer netSettle;
        string networkSignature;
        bool networkUp;
        readonly RecoveryGate recovery;
        readonly WakeClock wakeClock;
        readonly NotifyIcon tray;
        bool exiting;
        // The held-offline notice has been said for this reconnect (MainWindow.cs HeldOfflineNotice).
        bool heldOfflineSaid;
        bool trialNudged;
        /// <summary>
        /// Unlike guardWarned and guardCatalog, these two sets use the default case-sensitive
        /// string comparison.
        /// </summary>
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
        string closingNote = "";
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

        /// <summary>
        /// Win32 call that sets a desktop window manager attribute on a window; the int it returns
        /// is the HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Win32 call that reports whether a window currently accepts mouse and keyboard input.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
        static extern bool IsWindowEnabled(IntPtr hwnd);

        // The window: the Connection with its storage and bridges, the saved settings, the pages,
        // the tray icon and the timers. Build() then lays the controls into the pages and wires
        // the clicks; OnLoad starts the work.
        public MainWindow() {
            // Per-user local application data folder plus "Priredor", for example
            // C:\Users\<name>\AppData\Local\Priredor. The encrypted state file is kept there.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor");
            // The helper client executable is looked up next to the running program, not in the
            // data folder.
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // The Connection has to exist before the hooks near the end of the constructor are
            // attached to it, and before Build, which reads it.
            link = new Connection(new SecureState(Path.Combine(data, "state.dpapi"), false),
                new GoBridge(Path.Combine(exeDir, "priredor-client.exe")), new ServiceBridge(), RoutingPrefs.Load());
            launch = LaunchPrefs.Load();
            claude = ClaudeAccounts.Standard();
            claudeSessions = ClaudeSessionSettings.Load();
            sessionLedger = ClaudeSessionLedger.Standard();
            // Readonly fields can only be assigned in a constructor. That is why every helper
            // object and control below is created here, even though Build places them later.
            recovery = new RecoveryGate();
            wakeClock = new WakeClock();
            SupportPosted = new List<long>();
            lineRows = new List<LineRow>();
            lineGroups = new Dictionary<string, Label>();
            claudeRows = new List<ClaudeRow>();
            claudeChecks = new List<ClaudeCheck>();
            planOptions = new List<PlanOption>();
            // Case-insensitive, so two entries that differ only in letter case count as one guard
            // entry.
            guardWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            guardCatalog = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            trialEndedChecked = new HashSet<string>();
            trialEndedRefreshed = new HashSet<string>();
            claudeNote = ""; claudeFlashText = "";

            Text = "蜂速";
            // Has to come before the tray is created, because the tray icon is made from this Icon
            // at 16 pixels.
            Icon = LoadIcon();
            // WinForms automatic scaling is turned off, so control sizes come from the layout code
            // alone.
            AutoScaleMode = AutoScaleMode.None;
            // A fixed border with no maximize box keeps the window at the size the layout code
            // gives it.
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Palette.Bg;

            head = new Panel { BackColor = Palette.Surface };
            foot = new Panel { BackColor = Palette.Surface };
            logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Palette.Surface };
            // The last argument differs from the other Segmented controls; the order of the four
            // labels sets the tab indexes, so index 3 is the account tab that RefreshSupportHint
            // marks.
            tabs = new Segmented(new[] { "连接", "Claude", "手机", "账号" }, null, true);
            badge = new Badge();
            repairLink = new FlatButton("修复网络", FlatButton.Kind.Link);
            helpLink = new FlatButton("帮助", FlatButton.Kind.Link);
            settingsLink = new FlatButton("设置", FlatButton.Kind.Link);
            ticketLink = new FlatButton("提交工单", FlatButton.Kind.Link);
            survivalLink = new FlatButton("生存榜", FlatButton.Kind.Link);
            updateLink = new FlatButton("检查更新", FlatButton.Kind.Link);
            version = new Label { ForeColor = Palette.Ink3, BackColor = Palette.Surface, TextAlign = ContentAlignment.MiddleRight, AutoSize = true };
            connectPage = new Panel { BackColor = Palette.Bg };
            linesPage = new Panel { BackColor = Palette.Bg };
            claudePage = new Panel { BackColor = Palette.Bg };
            phonePage = new Panel { BackColor = Palette.Bg };
            accountPage = new Panel { BackColor = Palette.Bg };
            loginPage = new Panel { BackColor = Palette.Bg };

            banner = new Banner();
            directStrip = new DirectStrip();
            status = new StatusCard();
            exitCard = new ExitCard();
            scopeCard = new Card();
            linesCard = new Card();
            scope = new Segmented(new[] { "智能分流", "全局加速" });
            appsText = new Label { ForeColor = Palette.Ink2, BackColor = Palette.Surface };
            manageApps = new FlatButton("应用名单", FlatButton.Kind.Link);
            lineHint = new Label { ForeColor = Palette.AmberText };
            lineCard = new CurrentLine();
            linesBack = new FlatButton("‹ 返回", FlatButton.Kind.Link);
            linesTitle = new Label { Text = "选择线路", Font = Palette.Font(12.5f, true), AutoSize = true, ForeColor = Palette.Ink, BackColor = Palette.Bg };
            countryStrip = new Panel { BackColor = Palette.Bg };
            // Created with empty text; the country menu and show-all labels are filled in later
            // from the line data.
            countryMenu = new FlatButton("", FlatButton.Kind.Outline);
            showAll = new FlatButton("", FlatButton.Kind.Link);

            qrCard = new Card();
            vipSteps = new Card();
            hero = new GoldHero();
            flowSteps = new FlowSteps();
            vipNote = new Label { Text = "SVIP 的专属住宅 IP 手机也能用，扫一次码就行。", ForeColor = Palette.Ink3, BackColor = Palette.Bg };
            qr = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Palette.Surface };
            qrNote = new Label { ForeColor = Palette.Ink3, BackColor = Palette.Surface, TextAlign = ContentAlignment.TopCenter };
            steps = new Steps(Steps.Phone);
            retryPhone = new FlatButton("重新生成", FlatButton.Kind.Outline);
            phoneOS = new Segmented(new[] { "iPhone", "安卓" });
            phoneHelp = new ListRow("没有外区 Apple ID？", "点这里提交工单，客服教你注册外区账号", '\uE897');
            copySub = new ListRow("复制订阅地址", null, '\uE8C8');
            saveQR = new ListRow("保存二维码", null, '\uE74E');
            resetPhone = new ListRow("换手机", "换一部手机用，旧订阅停用", '\uE72C');
            phoneNote = new Label { ForeColor = Palette.Ink3, BackColor = Palette.Bg };

            accountHead = new Card();
            email = new Label { Font = Palette.Font(11f, true), ForeColor = Palette.Ink, BackColor = Palette.Surface };
            accountBadge = new Badge { Frame = false };   // the account card's pills, not the header's button
            trafficCard = new TrafficCard();
            devicesCard = new DevicesCard();
            planRow = new KvRow("套餐");
            expiryRow = new KvRow("到期");
            trafficRow = new KvRow("流量");
            ipRow = new KvRow("出口 IP", true);
            deviceRow = new KvRow("电脑");
            phoneRow = new KvRow("手机");
            renewRow = new ListRow("续费 / 升级", null, '\uE8C7');
            extraRow = new ListRow("加购专属 IP", null, '\uE710');
            changeIPRow = new ListRow("更换 IP", null, '\uE8AB');
            packRow = new ListRow("流量包", null, '\uE7B8');
            cardRow = new ListRow("兑换卡密", null, '\uE8C7');
            ordersRow = new ListRow("我的订单", null, '\uE8A1');
            passwordRow = new ListRow("修改密码", null, '\uE72E');
            feedbackRow = new ListRow("提交工单", null, '\uE939');
            supportRow = new ListRow("联系客服", null, '\uE8F2');
            threadsRow = new ListRow("我的反馈", null, '\uE8BD');
            signOutRow = new ListRow("退出登录", null, '\uE7E8', null, true);
            accountNote = new Label { ForeColor = Palette.Ink3, BackColor = Palette.Bg };

            loginLogo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Palette.Bg };
            loginTagline = new Label { Text = "一键连上稳定的线路", ForeColor = Palette.Ink2, BackColor = Palette.Bg, TextAlign = ContentAlignment.MiddleCenter };
            loginCard = new Card();
            loginMode = new Segmented(new[] { "登录", "注册" });
            loginTitle = new Label { ForeColor = Palette.Ink };
            loginLead = new Label { ForeColor = Palette.Ink2 };
            loginEmail = new InputBox("邮箱", "name@example.com", false, Palette.Surface);   // on the login card
            emailHint = new Label { ForeColor = Palette.Ink3, BackColor = Palette.Surface };
            loginCode = new InputBox("验证码", "邮件里的验证码", false, Palette.Surface);
            sendCode = new FlatButton("发送验证码", FlatButton.Kind.Outline);
            loginPassword = new InputBox("密码", "", true, Palette.Surface);
            ruleLength = new RuleLine("至少 8 位");
            ruleKinds = new RuleLine("同时有字母和数字");
            loginConfirm = new InputBox("再输一次密码", "", true, Palette.Surface);
            confirmHint = new Label { ForeColor = Palette.Ink3, BackColor = Palette.Surface };
            gift = new Card { Fill = Palette.AmberBg };
            loginMessage = new Label { ForeColor = Palette.RedBanner, BackColor = Palette.Surface };
            loginSubmit = new FlatButton("登录", FlatButton.Kind.Primary);
            fxisvLogin = new FlatButton("网页一键登录", FlatButton.Kind.Outline);
            forgotLink = new FlatButton("忘记密码？", FlatButton.Kind.Link);
            backLink = new FlatButton("‹ 返回登录", FlatButton.Kind.Link);
            loginHint = new Label { ForeColor = Palette.Ink3, BackColor = Palette.Surface };
            loginSupportLead = new Label { Text = "登录遇到问题？", ForeColor = Palette.Ink3, BackColor = Palette.Surface };
            loginSupport = new FlatButton("转人工客服", FlatButton.Kind.Link);
            loginNote = new Label { ForeColor = Palette.Ink3, BackColor = Palette.Bg };

            claudeFree = new Card();
            claudeRegion = new Card();
            claudeIntro = new Card();
            claudeIntroHelp = new FlatButton("?", FlatButton.Kind.Link);
            claudeSteps = new Steps(Steps.Claude);
            claudeMissing = new Card();
            claudeDownload = new FlatButton("下载 Claude", FlatButton.Kind.Primary) { FontSize = 9.5f };   // fits its 80 px
            claudeAdoptCard = new Card();
            claudeAdopt = new FlatButton("加入现在的号", FlatButton.Kind.Primary);
            claudeSKCard = new Card();
            claudeProgressView = new ClaudeProgressView();
            claudeAdd = new FlatButton("+ 添加 Claude 账号", FlatButton.Kind.Outline);
            claudeSK = new FlatButton("登录凭据", FlatButton.Kind.Link);
            claudeUsageCard = new Card();
            claudeSessionsCard = new Card();
            claudeUnify = new ToggleSwitch();
            claudeTerminalFollow = new ToggleSwitch();
            claudeCarry = new FlatButton("带对话到别的号", FlatButton.Kind.Outline);
            claudeSessionsHelp = new FlatButton("?", FlatButton.Kind.Link);
            claudeChecksView = new ClaudeChecksView();
            claudeFlashLabel = new Label { ForeColor = Palette.Ink2, BackColor = Palette.Bg };
            claudeNoteLabel = new Label { ForeColor = Palette.Ink3, BackColor = Palette.Bg };

            // The tray keeps the client running after the window is closed.
            tray = new NotifyIcon { Icon = TrayIcon(Icon, 16), Text = "云帆", Visible = true };
            // Each menu item routes to a named handler, so the tray offers open, repair, update
            // check, ticket and quit without the window being shown.
            var menu = new ContextMenuStrip();
            menu.Items.Add("打开", null, TrayOpen_);
            menu.Items.Add("修复网络", null, TrayRepair_);
            menu.Items.Add("检查更新", null, TrayUpdate_);
            menu.Items.Add("提交工单", null, TraySupport_);
            menu.Items.Add("退出", null, TrayQuit_);
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += TrayShow_;
            // A balloon click and a balloon close both go through the pending balloonAction
            // handlers, so an action set before showing a balloon is settled either way.
            tray.BalloonTipClicked += balloonAction_handle;
            tray.BalloonTipClosed += balloonAction_waited;

            // 60000 ms, so once started, Renew runs every minute.
            heartbeat = new System.Windows.Forms.Timer { Interval = 60000 };
            heartbeat.Tick += async (s, e) => await Renew();
            retry = new System.Windows.Forms.Timer();
            // The timer stops itself before renewing, so each Start gives a single delayed Renew
            // rather than a repeating one.
            retry.Tick += async (s, e) => { retry.Stop(); await Renew(); };
            // Address changes come in bursts; the handler acts once they have settled.
            netSettle = new System.Windows.Forms.Timer { Interval = 3000 };
            // The timer is stopped first, so one settle pass runs per start. Network availability
            // is read fresh at that moment rather than taken from the event that started the
            // burst.
            netSettle.Tick += async (s, e) => {
                netSettle.Stop();
                networkUp = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
                await WhenTheNetworkChanges(networkUp);
            };
            // A beat well inside WakeClock.Jump, so a longer gap means the machine slept.
            guard = new System.Windows.Forms.Timer { Interval = 15000 };
            guard.Tick += async (s, e) => await GuardTick();
            guard.Start();
            // Checked once a minute for apps that could be offered a direct path.
            directTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            directTimer.Tick += async (s, e) => await DirectOffer();
            directTimer.Start();
            // 7200000 ms, which is two hours between background reloads of the support threads.
            supportTimer = new System.Windows.Forms.Timer { Interval = 7200000 };
            supportTimer.Tick += async (s, e) => await LoadSupportThreads();
            supportTimer.Start();

            FormClosing += FormClosing_;
            Shown += Shown_;
            // NetworkChange and SystemEvents are static events. They keep a reference to these
            // handlers until they are removed, and FormClosed removes them.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += AddressChanged;
            // Suspend records the UTC time on the Connection. Resume passes that recorded time to
            // WhenTheComputerWakes. BeginInvoke moves the work onto the UI thread, because
            // SystemEvents raises this event on its own thread.
            PowerModeChangedEventHandler power = (s, e) => {
                if (e.Mode == PowerModes.Suspend) link.GoingToSleep(DateTime.UtcNow);
                else if (e.Mode == PowerModes.Resume)
                    try { BeginInvoke(new Action(async () => await WhenTheComputerWakes("resume", link.SleptAt))); } catch { }
            };
            SystemEvents.PowerModeChanged += power;
            // Hiding the tray icon before disposing it takes it out of the notification area at
            // once, instead of leaving a dead icon until the mouse passes over it.
            FormClosed += (s, e) => {
                SystemEvents.PowerModeChanged -= power;
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= AddressChanged;
                tray.Visible = false; tray.Dispose();
            };
            // The connection's hooks, handed the window's named handlers: it redraws the window,
            // asks before taking the account from another computer, closes the AI apps when the
            // exit must change, and passes on the repair and update prompts.
            link.Changed += Render;
            // A direct-hint change redraws the whole window through the same Render handler used
            // for Changed.
            link.DirectHintSeen += Render;
            link.ConfirmSwitch = ConfirmPin;
            link.CloseAIAppsSilently = CloseClaudeWithoutAsking;
            link.RepairSuggested += OfferRepairFromApi;
            link.UpdateRequiredSeen += BeginUpdateCheck;
            claude.Log = LogClaude;
            // Runs last, after every control, timer and hook above exists.
            Build();
        }

        /// <summary>
        /// The row is wrapped in a card that starts hidden and is added to the account page.
        /// RefreshSupportHint shows it only while support is available, and a click on the row
        /// opens the thread list.
        /// </summary>
        void BuildSupportThreads() {
            threadsCard = new ListCard(null, new Control[] { threadsRow });
            threadsCard.Visible = false;
            accountPage.Controls.Add(threadsCard);
            threadsRow.Click += delegate { ShowSupportThreads(); };
        }

        /// <summary>
        /// Returns the next free y. When the card is missing or support is hidden it takes no
        /// space, and y comes back unchanged. Otherwise the card is placed at (x, y) and its
        /// arranged height plus a gap is added. For example, y = 100 and an arranged height of 88
        /// give 188 + S(10f).
        /// </summary>
        int LayoutSupportThreads(int x, int y, int w) {
            if (threadsCard == null || !SupportShown) return y;
            threadsCard.Location = new Point(x, y);
            return y + threadsCard.Arrange(w, 44) + S(10f);
        }

        /// <summary>
        /// Signed in means a non-zero Phase, a stored state, and a non-empty token in it; a missing
        /// or empty token counts as signed out.
        /// </summary>
        bool SupportSignedIn {
            get { return link.Phase != 0 && link.State != null && !string.IsNullOrEmpty(link.State.Token); }
        }

        /// <summary>
        /// The support entry shows only for a signed-in user, and only while supportOff is not set.
        /// </summary>
        bool SupportShown {
            get { return SupportSignedIn && !supportOff; }
        }

        /// <summary>
        /// Never returns null; with no state or no customer ID it returns an empty string, so
        /// comparisons with supportHint and supportAccount do not need null checks.
        /// </summary>
        string SupportCustomer {
            get { return link.State == null ? "" : (link.State.CustomerID ?? ""); }
        }

        /// <summary>
        /// In preview mode nothing is read, and a completed true task is returned. While a read is
        /// marked as running and its task has not finished, every caller gets that same task, so
        /// bursts of calls from the timer and from refreshes cause one read instead of several.
        /// </summary>
        Task<bool> LoadSupportThreads() {
            if (supportPreview) return Task.FromResult(true);
            if (supportReading && supportRead != null && !supportRead.IsCompleted) return supportRead;
            supportRead = ReadSupportThreads();
            return supportRead;
        }

        /// <summary>
        /// Recomputes the row, the tab dot and the account relayout from the current sign-in, using
        /// supportHint and supportAccount, and repaints only what changed.
        /// </summary>
        void RefreshSupportHint() {
            if (threadsCard == null) return;
            bool shown = SupportShown;
            // Fresh means there is a reply hint for the customer who is signed in now. For
            // example, a hint stored for customer A while B is signed in gives false.
            bool fresh = shown && supportHint != null && supportHint == SupportCustomer;
            // LayoutAccount runs only when visibility really flips, because the card's space
            // appears or disappears in the account layout.
            if (threadsCard.Visible != shown) {
                threadsCard.Visible = shown;
                LayoutAccount();
            }
            string sub = fresh ? "客服回复了你，点开看看" : "看客服回复，接着说";
            string tag = fresh ? "新回复" : null;
            // Text, tag and accessible name are written and the row is invalidated only on a
            // change, so frequent refreshes do not repaint it.
            if (threadsRow.Sub != sub || threadsRow.TagText != tag) {
                threadsRow.Sub = sub;
                threadsRow.TagText = tag;
                threadsRow.AccessibleName = fresh ? "我的反馈，新回复" : "我的反馈";
                threadsRow.Invalidate();
            }
            // Index 3 is the account tab, where the support row lives. -1 removes the dot.
            int dot = fresh ? 3 : -1;
            if (tabs.Dot != dot) {
                tabs.Dot = dot;
                tabs.Invalidate();
            }
            // Detects an account switch once support has been started: with no read running and
            // the loaded customer differing from the current one, the new customer is recorded
            // first and then read. Recording first stops a second refresh from starting a
            // duplicate read.
            if (shown && supportStarted && !supportReading && supportAccount != SupportCustomer) {
                supportAccount = SupportCustomer;
                LoadSupportThreads();
            }
        }

        /// <summary>
        /// Puts in tickets in place of a read and marks them as new for the current customer.
        /// Setting supportAccount to that customer stops RefreshSupportHint from starting a read,
        /// and supportPreview makes LoadSupportThreads return without reading.
        /// </summary>
        internal void PreviewSupport(List<SupportTicket> tickets, bool canReply) {
            supportPreview = true;
            supportTickets = tickets;
            supportCanReply = canReply;
            supportAccount = SupportCustomer;
            supportHint = SupportCustomer;
            RefreshSupportHint();
        }

        /// <summary>
        /// Opens one thread by ID, passing an empty string and false to ShowSupportThread.
        /// </summary>
        internal void PreviewSupportThread(long id) {
            ShowSupportThread(id, "", false);
        }

        /// <summary>
        /// Exposes SupportShown to other internal code, which cannot reach the private property.
        /// </summary>
        internal bool SupportThreadsOn {
            get { return SupportShown; }
        }

    }

}
