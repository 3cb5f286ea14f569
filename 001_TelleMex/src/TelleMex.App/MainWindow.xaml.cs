using TelleMex.Core;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace TelleMex.App;

public partial class MainWindow : Window
{
    // Title bar
    internal Border TitleBar = new();
    internal Button MinimizeButton = new();
    internal Button MaximizeButton = new();
    internal Button CloseButton = new();

    // Header
    internal StackPanel HeaderPlayerInfo = new();
    internal Button HeaderProfileButton = new();
    internal Button HeaderAccountManageButton = new();
    internal Button HeaderDonateButton = new();
    internal Button HeaderCasinoButton = new();
    internal TextBlock HeaderCurrency1 = new();
    internal TextBlock HeaderCurrency2 = new();
    internal Border HeaderAvatarBorder = new();
    internal ImageBrush HeaderAvatarBrush = new();
    internal Border HeaderLevelBadge = new();
    internal TextBlock HeaderLevel = new();
    internal TextBlock HeaderPlayerName = new();
    internal Ellipse HeaderStatusDot = new();
    internal TextBlock HeaderStatusText = new();
    internal Button LanguageButton = new();
    internal TextBlock LanguageCode = new();
    internal RotateTransform LanguageArrow = new();
    internal Button HeaderAdminButton = new();
    internal Button HeaderInboxButton = new();
    internal Ellipse HeaderInboxBadge = new();
    internal Button HeaderReportButton = new();
    internal Button HeaderHelpButton = new();

    // Navigation
    internal Button NavSettings = new();
    internal Button NavHome = new();
    internal Button OpenAdminNavButton = new();
    internal Button NavWiki = new();
    internal Button NavMap = new();
    internal Button LeftCasinoButton = new();
    internal Button LeftRulesButton = new();
    internal Button NavAccount = new();
    internal Button LeftAccountButton = new();
    internal Button FuncDonateButton = new();

    // Home and login
    internal Grid HomeContent = new();
    internal StackPanel HomeIntro = new();
    internal Grid LoginPanel = new();
    internal TextBox QuickEmail = new();
    internal TextBlock QuickEmailHint = new();
    internal PasswordBox QuickPassword = new();
    internal TextBlock QuickPasswordHint = new();
    internal CheckBox RememberBox = new();
    internal Button QuickLogin = new();
    internal TextBlock QuickStatus = new();
    internal Button LoginOpenAccountButton = new();

    // Account
    internal Grid AccountPanel = new();
    internal TextBlock AccountName = new();
    internal TextBlock AccountHint = new();
    internal Border PremiumAccountPanel = new();
    internal StackPanel PremiumDaysPanel = new();
    internal TextBlock PremiumDaysCount = new();
    internal TextBlock PremiumAccountTitle = new();
    internal TextBlock PremiumAccountDetail = new();
    internal Button LogoutButton = new();
    internal Button NewCharacterButton = new();
    internal Button AccountManageButton = new();
    internal Button AccountDonateButton = new();

    // Referral
    internal Border ReferralPanel = new();
    internal TextBlock ReferralStatus = new();
    internal TextBlock ReferralCode = new();
    internal Button CopyReferralButton = new();
    internal Button CopyReferralCodeButton = new();

    // Beta access
    internal Border BetaAccessPanel = new();
    internal TextBlock BetaAccessStatus = new();
    internal TextBlock BetaAccessDetail = new();
    internal TextBox BetaAccessMessage = new();
    internal Button BetaAccessButton = new();

    // Character creation
    internal Border CharacterCreateCard = new();
    internal Grid CharacterFormHost = new();
    internal StackPanel CharacterForm = new();
    internal TextBox NewCharacterName = new();
    internal TextBlock NewCharacterHint = new();
    internal RadioButton SexMale = new();
    internal RadioButton SexFemale = new();
    internal TextBlock CharacterStatus = new();
    internal Button CreateCharacterButton = new();
    internal Button CancelCharacterButton = new();

    // Multi launch
    internal StackPanel AdminMultiPanel = new();
    internal PasswordBox MultiLaunchTokenBox = new();
    internal Button IssueMultiTokenButton = new();
    internal TextBlock MultiTokenStatus = new();

    // Mount reward
    internal Border MountRewardPanel = new();
    internal ApngImage MountRewardImage = new();
    internal TextBlock MountRewardTitle = new();
    internal TextBlock MountRewardMark = new();
    internal TextBlock MountRewardMarkLabel = new();
    internal ComboBox MountCharacterPick = new();
    internal Button ClaimMountButton = new();
    internal TextBlock MountRewardDetail = new();

    // Hero drawer and characters
    internal Button HeroDrawerToggle = new();
    internal Image HeroDrawerToggleIcon = new();
    internal Border HeroDrawerHost = new();
    internal ChromeSurface HeroDrawerCard = new();
    internal TextBlock CharacterPager = new();
    internal Grid CharacterPanel = new();
    internal Button CharacterPreviousButton = new();
    internal ListBox CharacterList = new();
    internal Button CharacterNextButton = new();
    internal TextBlock CharacterEmpty = new();
    internal Button ConfirmCharacterButton = new();
    internal Image ConfirmCharacterSuccessIcon = new();
    internal TextBlock ConfirmCharacterLabel = new();

    // Stats
    internal Button StatsTabSkills = new();
    internal Button StatsTabLevel = new();
    internal Button StatsTabAchievements = new();
    internal Border StatsPanel = new();
    internal UniformGrid StatsPageSkills = new();
    internal TextBlock StatSkillSword = new();
    internal TextBlock StatSkillAxe = new();
    internal TextBlock StatSkillClub = new();
    internal TextBlock StatSkillFist = new();
    internal TextBlock StatSkillDist = new();
    internal TextBlock StatSkillShielding = new();
    internal TextBlock StatSkillFishing = new();
    internal TextBlock StatMagicLevel = new();
    internal StackPanel StatsPageLevel = new();
    internal TextBlock StatLevel = new();
    internal TextBlock StatVocation = new();
    internal StackPanel StatsPageAchievements = new();
    internal Button OpenProfileButton = new();

    // Home news
    internal ChromeSurface HomeNewsCardA = new();
    internal TextBlock HomeNewsTagA = new();
    internal TextBlock HomeNewsTitleA = new();
    internal TextBlock HomeNewsBodyA = new();
    internal ChromeSurface HomeNewsCardB = new();
    internal TextBlock HomeNewsTagB = new();
    internal TextBlock HomeNewsTitleB = new();
    internal TextBlock HomeNewsBodyB = new();
    internal StreamHub TvContent = new();

    // Content hosts
    internal Grid AccountHost = new();
    internal Grid AccountManageHost = new();
    internal StackPanel AccountManageContent = new();
    internal StackPanel ProfileContent = new();
    internal Grid WheelHost = new();
    internal Grid CasinoHost = new();
    internal Grid RulesHost = new();
    internal StackPanel RulesContent = new();
    internal Grid HelpHost = new();
    internal StackPanel HelpContent = new();
    internal Grid ReportHost = new();
    internal StackPanel ReportContent = new();

    // Mailbox
    internal Grid MailboxHost = new();
    internal Button ComposeMailButton = new();
    internal Button MailboxInboxButton = new();
    internal Button MailboxSentButton = new();
    internal StackPanel MailboxList = new();
    internal StackPanel MailboxDetail = new();

    // Settings
    internal Grid SettingsHost = new();
    internal CheckBox HideLauncherWhileGameRunsCheckBox = new();
    internal Button ChooseClientDirectoryButton = new();

    // Map
    internal Grid MapHost = new();
    internal UniformGrid MapFloorBar = new();
    internal StackPanel MapMarkerBar = new();
    internal TextBox MapSearchBox = new();
    internal TextBlock MapSearchHint = new();
    internal Button MapZoomButtonA = new();
    internal Button MapZoomButtonB = new();
    internal Button MapPanButtonA = new();
    internal Button MapPanButtonB = new();
    internal Button MapPanButtonC = new();
    internal Button MapPanButtonD = new();
    internal TextBox MapGotoBox = new();
    internal Button MapGotoButton = new();
    internal TextBlock MapCoords = new();
    internal WebView2 MapWebView = new();
    internal StackPanel MapFallback = new();
    internal TextBlock MapStatus = new();
    internal Button MapPortalBtn = new();
    internal UniformGrid MapWikiTabs = new();
    internal TextBlock MapWikiStatus = new();
    internal Grid MapWikiCards = new();
    internal Button MapWikiPrev = new();
    internal Button MapWikiNext = new();
    internal TextBlock MapWikiPage = new();

    // Wiki
    internal Grid WikiHost = new();
    internal TextBlock WikiSource = new();
    internal UniformGrid WikiTabs = new();
    internal TextBox WikiSearchBox = new();
    internal TextBlock WikiSearchHint = new();
    internal TextBlock WikiStatus = new();
    internal StackPanel WikiList = new();
    internal Button WikiPrev = new();
    internal Button WikiNext = new();
    internal TextBlock WikiPageLabel = new();
    internal StackPanel WikiDetail = new();

    // Map loading popup
    internal Popup MapLoadPopup = new();
    internal TextBlock MapLoadStatus = new();
    internal ProgressBar MapLoadProgress = new();
    internal TextBlock MapLoadPercent = new();

    // Right dock
    internal Border ChatDock = new();
    internal Border RightProfileCard = new();
    internal Button RightProfileManageButton = new();
    internal Border RightAvatarBorder = new();
    internal ImageBrush RightAvatarBrush = new();
    internal TextBlock RightPlayerName = new();
    internal Ellipse RightStatusDot = new();
    internal TextBlock RightStatusText = new();

    // Social tabs
    internal Button ChatTabFriends = new();
    internal Button ChatTabGuild = new();
    internal Ellipse GuildSocialHeader = new();
    internal Button ChatTabInbox = new();
    internal Ellipse InboxBadge = new();
    internal Button ChatTabVoice = new();
    internal Ellipse VoiceTabDot = new();
    internal TextBlock SocialOnlineCount = new();
    internal TextBlock GuildSocialCount = new();
    internal ScrollViewer ChatPaneFriends = new();
    internal StackPanel SocialContent = new();
    internal ScrollViewer ChatPaneGuild = new();
    internal StackPanel GuildSocialContent = new();
    internal ScrollViewer ChatPaneInbox = new();
    internal TextBlock ChatInboxStatus = new();
    internal Button ChatInboxOpenButton = new();

    // Voice
    internal StackPanel VoicePanel = new();
    internal StackPanel VoicePanelContent = new();
    internal TextBlock VoiceChannelName = new();
    internal TextBlock VoiceConnectionStatus = new();
    internal Button VoiceMuteButton = new();
    internal Button VoiceDeafenButton = new();
    internal Button VoiceTalkButton = new();
    internal TextBlock VoiceParticipantCount = new();

    // Conversation
    internal Grid ChatPaneConversation = new();
    internal Button ChatBackButton = new();
    internal TextBlock ChatOverlayTitle = new();
    internal Button SendChatButton = new();
    internal TextBox ChatInput = new();
    internal ScrollViewer ChatScrollViewer = new();
    internal StackPanel ChatMessages = new();

    // Play bar
    internal StackPanel EditionSwitchPanel = new();
    internal RadioButton EditionGlobalOption = new();
    internal RadioButton EditionBetaOption = new();
    internal Button PlayButton = new();
    internal Button RepairButton = new();
    internal Button CancelButton = new();
    internal Button OpenFolderButton = new();
    internal Button BottomUpdateButton = new();
    internal TextBlock Status = new();
    internal ProgressBar Progress = new();

    // Load stages
    internal StackPanel LoadStageRow = new();
    internal Border LoadStageLauncherMark = new();
    internal TextBlock LoadStageLauncherIcon = new();
    internal TextBlock LoadStageLauncherLabel = new();
    internal Border LoadStageFilesMark = new();
    internal TextBlock LoadStageFilesIcon = new();
    internal TextBlock LoadStageFilesLabel = new();
    internal Border LoadStageDownloadMark = new();
    internal TextBlock LoadStageDownloadIcon = new();
    internal TextBlock LoadStageDownloadLabel = new();
    internal Border LoadStageVerifyMark = new();
    internal TextBlock LoadStageVerifyIcon = new();
    internal TextBlock LoadStageVerifyLabel = new();
    internal Border LoadStageStartMark = new();
    internal TextBlock LoadStageStartIcon = new();
    internal TextBlock LoadStageStartLabel = new();
    internal TextBlock FileProgress = new();
    internal TextBlock Detail = new();

    // Footer
    internal Border FooterRaidsCard = new();
    internal TextBlock FeaturedCounter = new();
    internal TextBlock FeaturedTag = new();
    internal TextBlock NewsTitle = new();
    internal TextBlock NewsBody = new();
    internal Border FooterWorldCard = new();
    internal ApngImage BoostedCreatureImage = new();
    internal TextBlock BoostedCreatureName = new();
    internal TextBlock BoostedCreatureBoost = new();
    internal ApngImage BoostedBossImage = new();
    internal TextBlock BoostedBossName = new();
    internal TextBlock BoostedBossBoost = new();
    internal TextBlock WorldStatus = new();

    // Post overlay
    internal Border PostOverlay = new();
    internal Border PostOverlayContent = new();
    internal Button ClosePostOverlayButton = new();
    internal TextBlock PostOverlayTag = new();
    internal TextBlock PostOverlayTitle = new();
    internal TextBlock PostOverlayBody = new();
    internal Button PostOverlayPortalButton = new();

    // Admin overlay
    internal Border AdminOverlay = new();
    internal Border AdminOverlayContent = new();
    internal Button CloseAdminOverlayButton = new();
    internal StackPanel AdminContent = new();

    // Profile overlay
    internal Border ProfileOverlay = new();
    internal Border ProfileOverlayContent = new();
    internal Button CloseProfileOverlayButton = new();
    internal TextBlock ProfileOverlayTitle = new();
    internal StackPanel OtherProfileContent = new();

    // Language list
    internal Border LanguageList = new();
    internal ScaleTransform LanguageScale = new();
    internal StackPanel LanguageItems = new();

    public MainWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        PreviewMouseDown += WindowPreviewMouseDown;

        TitleBar.MouseLeftButtonDown += DragWindow;
        MinimizeButton.Click += Minimize;
        MaximizeButton.Click += Maximize;
        CloseButton.Click += CloseWindow;

        HeaderProfileButton.Click += OpenProfileClick;
        HeaderAccountManageButton.Click += OpenAccountManageClick;
        HeaderDonateButton.Click += OpenDonateClick;
        HeaderCasinoButton.Click += OpenCasinoClick;
        LanguageButton.Click += ToggleLanguageList;
        HeaderAdminButton.Click += OpenAdminPanelClick;
        HeaderInboxButton.Click += OpenInboxClick;
        HeaderReportButton.Click += OpenReport;
        HeaderHelpButton.Click += OpenHelp;

        NavSettings.Click += OpenSettings;
        NavHome.Click += RefreshFeed;
        OpenAdminNavButton.Click += OpenAdminPanelClick;
        NavWiki.Click += OpenWikiClick;
        NavMap.Click += OpenMapClick;
        LeftCasinoButton.Click += OpenCasinoClick;
        LeftRulesButton.Click += OpenRulesClick;
        NavAccount.Click += OpenAccount;
        LeftAccountButton.Click += OpenProfileClick;
        FuncDonateButton.Click += OpenDonateClick;

        QuickEmail.KeyDown += QuickKeyDown;
        QuickEmail.TextChanged += QuickChanged;
        QuickPassword.KeyDown += QuickKeyDown;
        QuickPassword.PasswordChanged += QuickChanged;
        QuickLogin.Click += QuickLoginClick;
        LoginOpenAccountButton.Click += OpenAccount;

        LogoutButton.Click += LogoutClick;
        NewCharacterButton.Click += NewCharacterClick;
        AccountManageButton.Click += OpenAccountManageClick;
        AccountDonateButton.Click += OpenDonateClick;
        CopyReferralButton.Click += CopyReferralClick;
        CopyReferralCodeButton.Click += CopyReferralCodeClick;
        BetaAccessButton.Click += BetaAccessButtonClick;

        NewCharacterName.KeyDown += CharacterKeyDown;
        NewCharacterName.TextChanged += CharacterNameChanged;
        CreateCharacterButton.Click += CreateCharacterClick;
        CancelCharacterButton.Click += CancelCharacterClick;

        MultiLaunchTokenBox.PasswordChanged += MultiTokenChanged;
        MultiLaunchTokenBox.KeyDown += MultiTokenKeyDown;
        MultiLaunchTokenBox.LostFocus += MultiTokenCommit;
        IssueMultiTokenButton.Click += IssueMultiTokenClick;

        ClaimMountButton.Click += ClaimMountClick;

        HeroDrawerToggle.Click += HeroDrawerToggleClick;
        CharacterPreviousButton.Click += CharacterPreviousClick;
        CharacterList.SelectionChanged += CharacterSelected;
        CharacterNextButton.Click += CharacterNextClick;
        ConfirmCharacterButton.Click += ConfirmCharacterClick;

        StatsTabSkills.Click += StatsTabSkillsClick;
        StatsTabLevel.Click += StatsTabLevelClick;
        StatsTabAchievements.Click += StatsTabAchievementsClick;
        OpenProfileButton.Click += OpenProfileFromStats;

        ComposeMailButton.Click += ComposeMailClick;
        MailboxInboxButton.Click += MailboxInboxClick;
        MailboxSentButton.Click += MailboxSentClick;

        HideLauncherWhileGameRunsCheckBox.Checked += HideLauncherWhileGameRunsChanged;
        HideLauncherWhileGameRunsCheckBox.Unchecked += HideLauncherWhileGameRunsChanged;
        ChooseClientDirectoryButton.Click += ChooseClientDirectoryFromSettings;

        MapSearchBox.TextChanged += MapSearchChanged;
        MapSearchBox.GotFocus += MapSearchFocus;
        MapSearchBox.LostFocus += MapSearchFocus;
        MapZoomButtonA.Click += MapZoomClick;
        MapZoomButtonB.Click += MapZoomClick;
        MapPanButtonA.Click += MapPanClick;
        MapPanButtonB.Click += MapPanClick;
        MapPanButtonC.Click += MapPanClick;
        MapPanButtonD.Click += MapPanClick;
        MapGotoBox.KeyDown += MapGotoKeyDown;
        MapGotoButton.Click += MapGotoClick;
        MapPortalBtn.Click += MapPortalClick;
        MapWikiPrev.Click += MapWikiPrevClick;
        MapWikiNext.Click += MapWikiNextClick;

        WikiSearchBox.TextChanged += WikiSearchChanged;
        WikiSearchBox.GotFocus += WikiSearchFocus;
        WikiSearchBox.LostFocus += WikiSearchFocus;
        WikiPrev.Click += WikiPrevClick;
        WikiNext.Click += WikiNextClick;

        RightProfileManageButton.Click += OpenAccountManageClick;
        ChatTabFriends.Click += ChatTabFriendsClick;
        ChatTabGuild.Click += ChatTabGuildClick;
        ChatTabInbox.Click += ChatTabInboxClick;
        ChatTabVoice.Click += ChatTabVoiceClick;
        ChatInboxOpenButton.Click += OpenInboxClick;

        VoiceMuteButton.Click += ToggleVoiceMuteClick;
        VoiceDeafenButton.Click += ToggleVoiceDeafenClick;
        VoiceTalkButton.Click += OpenVoiceChatClick;

        ChatBackButton.Click += ChatBackClick;
        SendChatButton.Click += SendChatMessageClick;
        ChatInput.KeyDown += ChatInputKeyDown;

        PlayButton.Click += PrimaryClick;
        RepairButton.Click += RepairClick;
        CancelButton.Click += CancelDownload;
        OpenFolderButton.Click += OpenFolder;
        BottomUpdateButton.Click += CheckClick;

        FooterRaidsCard.MouseLeftButtonUp += OpenNewsSurface;

        PostOverlay.MouseLeftButtonDown += ClosePostOverlay;
        PostOverlayContent.MouseLeftButtonDown += OverlayContentClick;
        ClosePostOverlayButton.Click += ClosePostOverlayClick;
        PostOverlayPortalButton.Click += PostOverlayPortalClick;

        AdminOverlay.MouseLeftButtonDown += CloseAdminOverlay;
        AdminOverlayContent.MouseLeftButtonDown += OverlayContentClick;
        CloseAdminOverlayButton.Click += CloseAdminOverlayClick;

        ProfileOverlay.MouseLeftButtonDown += CloseProfileOverlay;
        ProfileOverlayContent.MouseLeftButtonDown += OverlayContentClick;
        CloseProfileOverlayButton.Click += CloseProfileOverlayClick;
    }
}
