/*
 * Holds the main window's state fields and decides at startup whether the window uses the beta
 * shell chrome or the global chrome. InitializeLauncherEditionChrome reads the preview environment
 * variable, wires the edition radio buttons, and applies one chrome. It then sets the edition
 * switch visibility and, for the beta shell only, re-applies the chrome on Loaded. Controls are
 * found by name with FindName, so a name that is absent from the layout is skipped. AtlasScript is
 * a self-contained page script that reduces a map page to its stage and exchanges view state with
 * the host through chrome.webview messages.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using NAudio.Wave;
using TelleMex.Core;
using TelleMex.App.State;
using Wpf = Microsoft.Web.WebView2.Wpf;
namespace TelleMex.App;
public partial class MainWindow: Window
{
/// <summary>
/// Gate for the edition switch panel: unless the preview variable is set, the panel stays collapsed
/// until this is true.
/// </summary>
bool editionAccessKnown;
/// <summary>
/// Latch for SyncBetaWelcomeCard, so the hero drawer is expanded only once each time AccountPanel
/// becomes visible.
/// </summary>
bool betaWelcomeCardShown;
const int WikiSlots = 5;
/// <summary>
/// The style block is guarded by its element id, and the rest by window.__dalsavikAtlas, so running
/// the script twice installs nothing twice. Incoming messages may carry floor, layer, go, nudge or
/// zoomBy. A step that fails because its element or hash is not ready yet is queued and retried
/// every 250 ms until the queue empties. The hash reads as #x,y,z[,zoom] (zoom 4 if absent; written
/// as 5 if null). The nudge span is max(4, round(12·2^(5−zoom))), so zoom 5 gives 12, zoom 3 gives
/// 48 and zoom 7 gives 4. zoomBy clamps zoom to −1..7. state reports ready once fit succeeds and at
/// least 8 tiles are loaded.
/// </summary>
const string AtlasScript =
    "(function(){\n"
    + "  if(!document.getElementById('tellemex-map-css')){\n"
    + "    var css = document.createElement('style');\n"
    + "    css.id = 'tellemex-map-css';\n"
    + "    css.textContent = 'html,body{background:#03080e!important;margin:0!important;overflow:hidden!important;height:100%!important}'\n"
    + "      + '.launcher-header,.launcher-footer,.launcher-backdrop,header,footer,.skip-link,.world-strip,.world-sidebar,.portal-navigation,.header-account,.page-heading,.page-protocol,.chronicles-overview,.vb-map-panel,.kroniki-after,.lead,.dalsavik-map-panel>h1,.dalsavik-map-panel>h2,.dalsavik-map-panel>p{display:none!important}'\n"
    + "      + '.vmap-bar,.vmap-results,.vmap-floor-list,.vmap-floor-dd,.vmap-tools,.vmap-search,.vmap-goto,.vmap-toast,.vmap-ctx,.vmap-back,.vmap-ui>:not(.vmap-stage){display:none!important}'\n"
    + "      + '.panel.dalsavik-map-panel,.portal-container,.portal-layout,.portal-main,.page-content,.vmap-ui,#dalsavik-map{background:#03080e!important;border:0!important;margin:0!important;padding:0!important;min-height:0!important;height:100%!important;width:100%!important;overflow:hidden!important}'\n"
    + "      + '#dalsavik-map,.vmap-ui,.vmap-stage{position:fixed!important;inset:0!important;width:100%!important;height:100%!important;max-height:none!important;min-height:0!important;z-index:2147483646!important}';\n"
    + "    (document.head || document.documentElement).appendChild(css);\n"
    + "  }\n"
    + "  if(window.__dalsavikAtlas) return;\n"
    + "  window.__dalsavikAtlas = true;\n"
    + "  var q = [], pump = 0, lastHash = '', lastW = 0, lastH = 0;\n"
    + "  function setFloor(z){ var o = document.querySelector('[data-floor=\"'+z+'\"]'); if(!o) return false; o.click(); return true; }\n"
    + "  function setLayer(key, on){ var c = document.querySelector('input[data-layer=\"'+key+'\"]'); if(!c) return false; if(c.checked !== !!on) c.click(); return true; }\n"
    + "  function read(){\n"
    + "    var m = /^#(\\d+),(\\d+),(\\d+)(?:,(-?\\d+))?/.exec(location.hash || '');\n"
    + "    return m ? {x:+m[1], y:+m[2], z:+m[3], zoom:m[4] != null ? +m[4] : 4} : null;\n"
    + "  }\n"
    + "  function go(g){ var next = '#'+g.x+','+g.y+','+g.z+','+(g.zoom==null?5:g.zoom); if(location.hash !== next) location.hash = next; else window.dispatchEvent(new HashChangeEvent('hashchange')); }\n"
    + "  function nudge(step){\n"
    + "    var h = read(); if(!h || !step) return false;\n"
    + "    var span = Math.max(4, Math.round(12 * Math.pow(2, 5 - h.zoom)));\n"
    + "    go({x:Math.max(0, h.x + (step.x||0) * span), y:Math.max(0, h.y + (step.y||0) * span), z:h.z, zoom:h.zoom});\n"
    + "    return true;\n"
    + "  }\n"
    + "  function zoomBy(delta){\n"
    + "    var h = read(); if(!h || delta == null) return false;\n"
    + "    go({x:h.x, y:h.y, z:h.z, zoom:Math.max(-1, Math.min(7, h.zoom + delta))});\n"
    + "    return true;\n"
    + "  }\n"
    + "  function handle(m){\n"
    + "    if(!m) return;\n"
    + "    if(m.floor != null && !setFloor(m.floor)) q.push({floor:m.floor});\n"
    + "    if(m.layer && !setLayer(m.layer.key, m.layer.on)) q.push({layer:m.layer});\n"
    + "    if(m.go) go(m.go);\n"
    + "    if(m.nudge && !nudge(m.nudge)) q.push({nudge:m.nudge});\n"
    + "    if(m.zoomBy != null && !zoomBy(m.zoomBy)) q.push({zoomBy:m.zoomBy});\n"
    + "    if(q.length) ensurePump();\n"
    + "  }\n"
    + "  function flush(){ if(!q.length) return; var batch = q.splice(0, q.length); batch.forEach(handle); }\n"
    + "  function ensurePump(){ if(pump) return; pump = setInterval(function(){ flush(); if(!q.length){ clearInterval(pump); pump = 0; } }, 250); }\n"
    + "  function publish(){\n"
    + "    var h = read(); if(!h) return;\n"
    + "    var key = h.x+','+h.y+','+h.z+','+h.zoom;\n"
    + "    if(key === lastHash) return;\n"
    + "    lastHash = key;\n"
    + "    if(window.chrome && chrome.webview) chrome.webview.postMessage({atlas:h});\n"
    + "  }\n"
    + "  function hide(el){ if(el) el.style.setProperty('display','none','important'); }\n"
    + "  function pin(el){\n"
    + "    if(!el) return;\n"
    + "    el.style.setProperty('position','fixed','important');\n"
    + "    el.style.setProperty('inset','0','important');\n"
    + "    el.style.setProperty('width','100%','important');\n"
    + "    el.style.setProperty('height','100%','important');\n"
    + "    el.style.setProperty('min-height','0','important');\n"
    + "    el.style.setProperty('max-height','none','important');\n"
    + "    el.style.setProperty('margin','0','important');\n"
    + "    el.style.setProperty('padding','0','important');\n"
    + "    el.style.setProperty('border','0','important');\n"
    + "    el.style.setProperty('overflow','hidden','important');\n"
    + "    el.style.setProperty('background','#03080e','important');\n"
    + "    el.style.setProperty('z-index','2147483646','important');\n"
    + "  }\n"
    + "  function fit(){\n"
    + "    var map = document.getElementById('dalsavik-map');\n"
    + "    var stage = document.querySelector('.vmap-stage');\n"
    + "    if(!map || !stage) return false;\n"
    + "    if(stage.parentElement !== document.body) document.body.appendChild(stage);\n"
    + "    Array.prototype.forEach.call(document.body.children, function(el){\n"
    + "      if(el === stage || el.tagName === 'SCRIPT' || el.tagName === 'STYLE' || el.tagName === 'LINK') return;\n"
    + "      hide(el);\n"
    + "    });\n"
    + "    document.querySelectorAll('.vmap-bar,.vmap-results,.vmap-floor-list,.vmap-floor-dd,.vmap-tools,.vmap-search,.vmap-goto,.vmap-toast,.vmap-ctx,.vmap-back,.vb-map-panel,.page-heading').forEach(hide);\n"
    + "    document.documentElement.style.setProperty('background','#03080e','important');\n"
    + "    document.body.style.setProperty('background','#03080e','important');\n"
    + "    document.body.style.setProperty('margin','0','important');\n"
    + "    document.body.style.setProperty('overflow','hidden','important');\n"
    + "    pin(stage);\n"
    + "    if(stage.clientWidth !== lastW || stage.clientHeight !== lastH){\n"
    + "      lastW = stage.clientWidth; lastH = stage.clientHeight;\n"
    + "      window.dispatchEvent(new Event('resize'));\n"
    + "    }\n"
    + "    return true;\n"
    + "  }\n"
    + "  function state(){\n"
    + "    var ok = fit();\n"
    + "    var tiles = document.querySelectorAll('.leaflet-tile-loaded').length;\n"
    + "    if(!tiles) tiles = document.querySelectorAll('.leaflet-container img.leaflet-tile').length;\n"
    + "    return {fit:!!ok, tiles:tiles, ready:!!ok && tiles >= 8};\n"
    + "  }\n"
    + "  window.__dalsavikAtlasFit = fit;\n"
    + "  window.__dalsavikAtlasState = state;\n"
    + "  if(window.chrome && chrome.webview) chrome.webview.addEventListener('message', function(e){ handle(e.data); });\n"
    + "  window.addEventListener('hashchange', publish);\n"
    + "  setInterval(function(){ fit(); flush(); publish(); }, 200);\n"
    + "  if(document.body) new MutationObserver(function(){ fit(); flush(); }).observe(document.body, {childList:true});\n"
    + "  fit();\n"
    + "})();";
bool atlasReady, mapWebViewReady, mapScriptReady, mapHooksReady, mapLoading;
bool encyclopediaLoaded, encyclopediaSettled;
int wikiTicket;
/// <summary>
/// With an initial and maximum count of one, at most one caller holds this semaphore at a time.
/// </summary>
readonly SemaphoreSlim wikiDetailGate = new(1, 1);
string selectedMonster;
string selectedSpot;
string selectedTask;
EncyclopediaSession wikiSession;
ThingSpriteAtlas wikiSprites;
ItemOtbMap wikiOtb;
int wikiBookPage;
string wikiSelected;
bool wikiChrome;
bool wikiLoading;
public static string ForcedPreviewLanguage;
readonly Config config;
string root;
readonly ReleaseClient releases;
ClientUpdater updater;
readonly string publicKey;
InstallPreferences preferences;
CancellationTokenSource operation;
readonly DispatcherTimer timer;
UpdatePlan plan;
bool busy;
bool running;
bool restarting;
Process game;
bool voiceMuted;
bool voiceDeafened;
readonly AuthService auth;
const double HeroDrawerWidth = 352d;
CharacterInfo confirmedCharacter;
bool heroDrawerExpanded;
DispatcherTimer heroDrawerAutoOpenTimer;
readonly LauncherAvailabilityResolver availability;
/// <summary>
/// Static, so a single instance is shared by every MainWindow.
/// </summary>
static HttpClient s_feedHttp;
Task<DeviceInfo.Submission> device;
FrameworkElement _activeMainView;
Button _activeNavBtn;
BetaAccessStatusInfo betaAccessInfo;
AccountView account;
WheelView wheel;
CasinoHub casino;
int featuredIndex;
bool languageListOpen;
TextBox reportName;
TextBox reportEmail;
TextBox reportDescription;
ComboBox reportCategory;
TextBlock reportStatus;
PasswordBox amOldPass;
PasswordBox amNewPass;
PasswordBox amRepeatPass;
TextBlock amPassStatus;
TextBox amNewEmail;
PasswordBox amEmailPass;
TextBlock amEmailStatus;
int accountManageTab;
TextBlock donateInfo;
TextBlock adminStatus;
TextBox profileBio;
TextBox profileSearchName;
TextBlock profileStatus;
ComboBox profilePrivacy;
AccountProfile currentProfile;

/// <summary>
/// Every chrome method here branches on this property rather than on the field directly.
/// </summary>
bool IsBetaShell => showingBetaShell;

private void InitializeLauncherEditionChrome()
{
    // An exact, case-sensitive match on "global" forces the global shell before any chrome is
    // applied, so it decides which branch runs below.
    if(Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_EDITION")=="global")showingBetaShell=false;
    // If the control is missing or is not a RadioButton, no Click handler is attached and that
    // edition cannot be chosen from the UI.
    if(FindName("EditionGlobalOption") is RadioButton globalOption) globalOption.Click+=(_,_)=>SwitchLocalEdition("global");
    if(FindName("EditionBetaOption") is RadioButton betaOption) betaOption.Click+=(_,_)=>SwitchLocalEdition("beta");
    if(IsBetaShell)
    {
        ApplyBetaShellChrome();
        // The SizeChanged handler is subscribed only in the beta branch, so world density is
        // recomputed on resize only for the beta shell.
        SizeChanged+=(_,_)=>ApplyBetaWorldDensity();
    }
    else
    {
        RestoreGlobalChrome();
    }
    // Runs after either branch, so the switch panel's visibility is set for both editions.
    ApplyEditionSwitchVisibility();
    // Does nothing for the global shell; for beta it queues a second chrome pass after Loaded.
    WireBetaShellLoad();
}

private void WireBetaShellLoad()
{
    // Shell Beta nakłada swój chrome ponownie po załadowaniu okna.
    if(!IsBetaShell) return;
    // Each call adds another handler. ApplyBetaShellChrome re-checks IsBetaShell, so the pass is
    // skipped if the shell is no longer beta by Loaded time.
    Loaded+=(_,_)=>ApplyBetaShellChrome();
}

private static void HideIfExists(DependencyObject root,string name)
{
    // FindName needs a FrameworkElement; any other root is ignored silently.
    if(root is not FrameworkElement host) return;
    // A missing name, or a match that is not a UIElement, is a no-op, so listing controls that one
    // layout lacks is harmless.
    if(host.FindName(name) is not UIElement element) return;
    // Collapsed also removes the element from layout, so neighbouring controls close the gap.
    element.Visibility=Visibility.Collapsed;
}

private void ApplyBetaShellChrome()
{
    if(!IsBetaShell) return;
    // Names that do not exist are skipped by HideIfExists, not reported.
    foreach(var zakazane in new[]{"NavWiki","NavMap","LeftRulesButton","LeftCasinoButton","FuncDonateButton","NavSettings","LeftAccountButton","HeaderCasinoButton","HeaderAdminButton","MountRewardPanel","ReferralPanel"})
        HideIfExists(this,zakazane);
    // The admin navigation entry follows the auth permission on every call, so it is shown again
    // if the permission is granted later.
    if(FindName("OpenAdminNavButton") is UIElement adminNav)
        adminNav.Visibility=auth.CanManageRequiredEdition?Visibility.Visible:Visibility.Collapsed;
    // Konto pozostaje dostępne.
    if(FindName("NavAccount") is Button navAccount)
    {
        navAccount.Visibility=Visibility.Visible;
        // The label depends on the login state and goes through UiText.T. The same text is used
        // for the tooltip and the automation name, so screen readers match the visible hint.
        var label=UiText.T(LoggedIn?"Nowa postać":"Załóż konto");
        navAccount.ToolTip=label;
        System.Windows.Automation.AutomationProperties.SetName(navAccount,label);
    }
    // These run after the hiding pass: the launch character first, then density, then the welcome
    // card, which may expand the drawer.
    UpdateBetaLaunchCharacter();
    ApplyBetaWorldDensity();
    SyncBetaWelcomeCard();
}

private void RestoreGlobalChrome()
{
    // Only these six controls are made visible; every other control keeps whatever visibility it
    // already has.
    foreach(var v in new[]{"NavWiki","NavMap","LeftRulesButton","NavSettings","HeroDrawerHost","HeroDrawerToggle"})
        if(FindName(v) is UIElement e) e.Visibility=Visibility.Visible;
}

void SyncBetaWelcomeCard()
{
    // When the panel is absent or hidden, the latch is reset so the next time the panel appears
    // the drawer opens again.
    if(AccountPanel is null||AccountPanel.Visibility!=Visibility.Visible)
    {
        betaWelcomeCardShown=false;
        return;
    }
    // After the first expansion, further calls return here while the panel stays visible, so the
    // user can collapse the drawer.
    if(betaWelcomeCardShown)return;
    betaWelcomeCardShown=true;
    SetHeroDrawerExpanded(true,false);
}

private void ApplyEditionSwitchVisibility()
{
    // Same exact-match check as in InitializeLauncherEditionChrome; in preview the panel is shown
    // even without a login.
    var previewGlobal=Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_EDITION")=="global";
    // Outside preview, all three conditions must hold, e.g. logged in with access not yet known
    // still gives collapsed.
    var visible=previewGlobal||(LoggedIn&&editionAccessKnown&&auth.CanManageRequiredEdition);
    if(FindName("EditionSwitchPanel") is UIElement panel)
        panel.Visibility=visible?Visibility.Visible:Visibility.Collapsed;
    // Called even when the panel is collapsed, so its controls reflect the current edition before
    // it is ever shown.
    SyncEditionSwitchUi();
}
}
