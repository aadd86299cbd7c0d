/*
 * Use picks the table in force: a loaded catalog, the built-in Turkish table or the built-in
 * English one. Get then falls back from that table to English and finally to the key itself.
 * Members with parameters go through Format, which fills numbered placeholders in the looked-up
 * text. DisplayName and AvailableCodes feed a language chooser, and BuildTemplate turns the
 * English key set into a language file filled with the active texts.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RemoteDesktop.Core.Config;

/// <summary>
/// The user texts in the active language. Each member looks its text up on every call (the key is
/// the member name), so a language switch shows at once; a key the language lacks falls back to English.
/// </summary>
public static class Texts
{
    /// <summary>
    /// The built-in English table is the fallback for every lookup and also defines the key set
    /// that BuildTemplate writes.
    /// </summary>
    private static readonly Dictionary<string, string> English = LanguageCatalog.Builtin("en");
    /// <summary>
    /// Use replaces the whole table, so a lookup always sees either the old table or the new one.
    /// </summary>
    private static Dictionary<string, string> _active = English;

    /// <summary>
    /// Static field and property initializers run before this body, so the values Use sets here are
    /// not overwritten by the initial "auto" and "en".
    /// </summary>
    static Texts() => Use("auto");

    /// <summary>The language as chosen, e.g. "auto".</summary>
    public static string Code { get; private set; } = "auto";

    /// <summary>The language in force: "tr", "en" or a catalog code, never "auto".</summary>
    public static string EffectiveCode { get; private set; } = "en";

    /// <summary>Switches the language; "auto", a blank or an unknown code follows the UI culture.</summary>
    public static void Use(string? code)
    {
        // Blank or null becomes "auto", and other codes are trimmed, so " de " is stored as "de".
        Code = string.IsNullOrWhiteSpace(code) ? "auto" : code!.Trim();
        // A catalog is loaded only for codes other than the three built-in ones.
        var catalog = Code is "auto" or "tr" or "en" ? null : LanguageCatalog.Load(Code);
        // With Code "auto", or with a code whose catalog cannot be loaded, the UI culture decides:
        // a Turkish culture gives "tr" and anything else gives "en".
        EffectiveCode = catalog is not null || Code is "tr" or "en" ? Code
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? "tr" : "en";
        // The built-in Turkish table is fetched again on each switch to it, while English stays
        // cached in its field.
        _active = catalog ?? (EffectiveCode == "en" ? English : LanguageCatalog.Builtin("tr"));
    }

    /// <summary>
    /// Built-in codes come first, and Distinct drops a catalog code that repeats one of them.
    /// </summary>
    public static IEnumerable<string> AvailableCodes() =>
        new[] { "auto", "tr", "en" }.Concat(LanguageCatalog.Codes()).Distinct();

    /// <summary>
    /// A catalog's display name comes from its "LanguageName" key. A code whose catalog cannot be
    /// loaded, or that lacks the key, is shown as the code itself. The catalog is loaded again on
    /// each call.
    /// </summary>
    public static string DisplayName(string code) => code switch
    {
        "auto" => Automatic,
        "tr" => "Türkçe",
        "en" => "English",
        _ => LanguageCatalog.Load(code) is { } table && table.TryGetValue("LanguageName", out var name) ? name : code,
    };

    /// <summary>Every key with the active language's text, in the shape of a language file.</summary>
    public static string BuildTemplate() => JsonSerializer.Serialize(
        English.Keys.ToDictionary(key => key, key => Get(key)),
        new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// When the key is in neither table, the key itself is returned, so a member without an English
    /// text shows its own name instead of failing.
    /// </summary>
    private static string Get([CallerMemberName] string key = "") =>
        _active.TryGetValue(key, out var text) || English.TryGetValue(key, out text) ? text : key;

    // One method rather than overloads: an overload taking (object, string key) would swallow a
    // second string argument as the key.
    private static string Format(object a, object? b = null, object? c = null, object? d = null,
        [CallerMemberName] string key = "") => string.Format(CultureInfo.CurrentCulture, Get(key), a, b, c, d);

    // General
    public static string Automatic => Get();
    /// <summary>
    /// Plain members call Get with no argument, and the compiler fills in the member name, so Ok
    /// looks up "Ok". Renaming a member changes its key, and language files must follow the new
    /// name.
    /// </summary>
    public static string Ok => Get();
    public static string Cancel => Get();
    public static string Browse => Get();
    public static string Password => Get();
    /// <summary>
    /// Format substitutes up to four arguments as {0} to {3} using the current culture. A text that
    /// refers to {4} or higher, or has unmatched braces, throws FormatException when the member is
    /// read. Here the message is {0}.
    /// </summary>
    public static string Error(string message) => Format(message);
    public static string UnknownError => Get();
    public static string UnexpectedError(string detail) => Format(detail);

    // Command line, install and service
    public static string HelpText(string exeName) => Format(exeName);
    /// <summary>
    /// Placeholders follow the parameter order: formattedId is {0}, password {1} and exeName {2}.
    /// </summary>
    public static string InstallDone(string formattedId, string password, string exeName) => Format(formattedId, password, exeName);
    public static string InstallError(string message) => Format(message);
    /// <summary>
    /// Plain texts like this one are returned unformatted, so any braces in their translation are
    /// shown literally.
    /// </summary>
    public static string UninstallConfirm => Get();
    public static string UninstallDone => Get();
    public static string UninstallError(string message) => Format(message);
    public static string ServiceCommandError(string message) => Format(message);
    public static string LanguageTemplateWritten(string path) => Format(path);

    // Tray icon
    public static string OpenInterface => Get();
    public static string CopyNumber => Get();
    public static string OpenTransferLog => Get();
    public static string LanguageMenu => Get();
    public static string StartService => Get();
    public static string StopService => Get();
    public static string RestartService => Get();
    public static string HideIcon => Get();
    public static string HideIconHint => Get();
    public static string Exit => Get();
    public static string NoTransfersYet => Get();
    /// <summary>
    /// The message fills {0}, as it does in the other one-argument error texts in this section.
    /// </summary>
    public static string LogOpenFailed(string message) => Format(message);
    public static string ServiceCommandFailed(string message) => Format(message);
    /// <summary>
    /// setting is {0} and message is {1}.
    /// </summary>
    public static string SettingNotSaved(string setting, string message) => Format(setting, message);

    // Updates
    public static string UpdateAvailable(string version) => Format(version);
    public static string UpdateUnavailable => Get();
    public static string UpdateFailedCorrupt => Get();
    /// <summary>
    /// detail fills {0}.
    /// </summary>
    public static string UpdateFailedBlocked(string detail) => Format(detail);
    public static string UpdateRestarting => Get();
    public static string UpdateSuggestedByPeer => Get();

    // Remote session
    public static string Connecting => Get();
    /// <summary>
    /// formattedId fills {0} and resolution fills {1}; both arrive as ready-made strings.
    /// </summary>
    public static string ConnectedStatus(string formattedId, string resolution) => Format(formattedId, resolution);
    public static string ConnectionLost(string message) => Format(message);
    public static string DisconnectedWithReason(string reason) => Format(reason);
    /// <summary>
    /// SupportHost trims this text and uses it as the reason a restart is refused while input is
    /// not allowed, so spaces around it never reach that message.
    /// </summary>
    public static string ViewOnlyNotice => Get();
    public static string WaitingForImage => Get();
    public static string Files => Get();
    public static string FilesTip => Get();
    public static string Chat => Get();
    public static string ChatTip => Get();
    /// <summary>
    /// An int argument is formatted by the current culture, and a numeric format such as {0:N0} in
    /// the text applies to it.
    /// </summary>
    public static string ChatUnread(int count) => Format(count);
    public static string ChatSend => Get();
    public static string CoOperatorJoined(string name) => Format(name);
    public static string CoOperatorLeft(string name) => Format(name);
    public static string FeatureNeedsNewer(string version) => Format(version);
    public static string PeerOutdated(string version) => Format(version);
    public static string PeerOutdatedSuggested => Get();
    public static string PeerOutdatedManual => Get();
    public static string Screen(string name) => Format(name);
    public static string ScreenAll => Get();
    /// <summary>
    /// The size is joined into one string before formatting, so {1} receives, for example,
    /// "1920×1080", and a translation cannot reorder the width and height.
    /// </summary>
    public static string ScreenNumbered(int number, Size size) => Format(number, $"{size.Width}×{size.Height}");
    public static string ScreenPrimary => Get();
    public static string ScreenMultipleHint(int count) => Format(count);
    public static string RestartRemote => Get();
    public static string RestartRemoteTip => Get();
    public static string RestartAskPortable => Get();
    public static string RestartAsk(string formattedId) => Format(formattedId);
    public static string RestartSent => Get();
    public static string RestartRefused(string reason) => Format(reason);
    public static string Quality(string level) => Format(level);
    public static string QualityLow => Get();
    public static string QualityMedium => Get();
    public static string QualityHigh => Get();
    public static string FitToWindow => Get();
    public static string SmoothScaling => Get();
    public static string SmoothScalingTip => Get();
    public static string SmoothTooSlow => Get();
    public static string ElevateButton => Get();
    public static string ElevateAsked => Get();
    public static string FullScreen => Get();
    public static string TaskManager => Get();
    public static string TaskManagerTip => Get();
    public static string Screenshot => Get();
    public static string ScreenshotFilter => Get();
    public static string SaveFailed(string message) => Format(message);
    public static string RefreshFrame => Get();
    public static string RefreshFrameTip => Get();
    public static string DropConnection => Get();
    public static string RateHalfResolution => Get();
    /// <summary>
    /// level fills {0} as a culture-formatted number.
    /// </summary>
    public static string RateReduced(int level) => Format(level);
    public static string ScaledDown(int percent) => Format(percent);
    public static string RecordingShort => Get();
    public static string SecureDesktopShort => Get();
    public static string InputBlockedShort => Get();
    public static string SecureDesktopTitle => Get();
    public static string SecureDesktopBody => Get();
    public static string InputBlockedTitle => Get();
    public static string InputBlockedBody(string window) => Format(window);
    public static string RecordingFailed => Get();

    // Files dropped on the session and the shared clipboard
    public static string TransferInProgress => Get();
    public static string AskingTargetFolder => Get();
    /// <summary>
    /// Counts and sizes arrive here as preformatted strings, so units and digit grouping come from
    /// the caller and not from the text.
    /// </summary>
    public static string SendingFiles(string count, string size) => Format(count, size);
    /// <summary>
    /// name is {0}, done {1} and total {2}. The same three-slot order holds for PushingToClipboard
    /// and FetchingToClipboard.
    /// </summary>
    public static string TransferProgress(string name, string done, string total) => Format(name, done, total);
    public static string SentToDesktop(string count) => Format(count);
    /// <summary>
    /// done fills {0} and failed fills {1}; TransferDoneWithErrors uses the same order.
    /// </summary>
    public static string SentWithErrors(string done, string failed) => Format(done, failed);
    public static string SendFailed(string message) => Format(message);
    public static string SendFailedDialog(string message) => Format(message);
    public static string CopiedTooLargeOutgoing(string size) => Format(size);
    public static string PushingToClipboard(string name, string done, string total) => Format(name, done, total);
    public static string ItemsOnRemoteClipboard(string count) => Format(count);
    public static string ClipboardPushFailed(string message) => Format(message);
    public static string RemoteCopied(string count) => Format(count);
    public static string CopiedItemsUnavailable => Get();
    public static string CopiedTooLargeIncoming(string count, string size) => Format(count, size);
    public static string FetchingToClipboard(string name, string done, string total) => Format(name, done, total);
    public static string ItemsOnClipboard(string count) => Format(count);
    public static string ClipboardFetchFailed(string message) => Format(message);
    public static string ClipboardWriteFailed(string reason) => Format(reason);

    // File transfer window
    public static string FileTransferTitle => Get();
    public static string ThisComputerPanel => Get();
    public static string RemoteComputerPanel => Get();
    public static string SendArrow => Get();
    public static string ReceiveArrow => Get();
    public static string SendAndRun => Get();
    public static string Stop => Get();
    public static string GestureHint => Get();
    public static string Ready => Get();
    public static string Up => Get();
    public static string Refresh => Get();
    public static string NewFolderShort => Get();
    public static string DeleteShort => Get();
    public static string ColumnName => Get();
    public static string ColumnSize => Get();
    public static string ColumnModified => Get();
    public static string SelectedCount(int count) => Format(count);
    public static string QueueTab => Get();
    public static string LogTab => Get();
    public static string QueueColumnFile => Get();
    public static string QueueColumnSize => Get();
    public static string QueueColumnState => Get();
    public static string QueueWaiting => Get();
    public static string QueueActive => Get();
    public static string QueueDone => Get();
    public static string QueueCancelled => Get();
    public static string QueueFailed => Get();
    public static string LocalFolderFailed(string message) => Format(message);
    public static string RemoteFolderFailed(string message) => Format(message);
    public static string OpenLocalFolderFirst => Get();
    public static string OpenRemoteFolderFirst => Get();
    public static string SelectFilesToSend => Get();
    public static string SelectFilesToReceive => Get();
    /// <summary>
    /// The host's Run also throws this text as its failure message when running sent files is not
    /// allowed.
    /// </summary>
    public static string SendAndRunNotAllowed => Get();
    public static string SendAndRunPickOne => Get();
    public static string SendAndRunArgsTitle => Get();
    public static string SendAndRunArgsPrompt => Get();
    public static string SendAndRunSending(string name) => Format(name);
    public static string SendAndRunAsking => Get();
    public static string FolderScanFailed(string message) => Format(message);
    public static string NothingToTransfer => Get();
    public static string TransferSummary(string count, string size) => Format(count, size);
    public static string TransferStopped => Get();
    /// <summary>
    /// name is {0} and message is {1}; DeleteFailed keeps the same order.
    /// </summary>
    public static string ItemFailed(string name, string message) => Format(name, message);
    public static string TransferDone(string count) => Format(count);
    public static string TransferDoneWithErrors(string done, string failed) => Format(done, failed);
    public static string NewFolder => Get();
    public static string FolderName => Get();
    public static string FolderCreateFailed(string message) => Format(message);
    /// <summary>
    /// The count arrives as a string, so the wording around it cannot change with the number inside
    /// Format.
    /// </summary>
    public static string DeleteConfirm(string count) => Format(count);
    public static string DeletedItem(string name) => Format(name);
    public static string DeleteFailed(string name, string message) => Format(name, message);
    public static string SelectItemsToCopy => Get();
    public static string CopiedForLocal(string count) => Format(count);
    public static string CopiedForRemote(string count) => Format(count);
    public static string NoRemoteClipboard => Get();
    public static string ClipboardCopyFailed(string message) => Format(message);
    public static string ClipboardReadFailed(string message) => Format(message);
    public static string ClipboardEmpty => Get();

    // Recording player
    public static string RecordingUnreadable => Get();
    public static string RecordingEmpty => Get();
    public static string RecordingNoSize => Get();
    /// <summary>
    /// sessionId is {0}, started {1}, length {2} and frames {3}, a culture-formatted number. This
    /// fills all four slots Format offers.
    /// </summary>
    public static string RecordingSummary(string sessionId, string started, string length, int frames) => Format(sessionId, started, length, frames);

    // Meeting window
    public static string MeetingTab => Get();
    /// <summary>
    /// meetingId fills {0}.
    /// </summary>
    public static string MeetingTitle(string meetingId) => Format(meetingId);
    public static string MeetingStarting => Get();
    public static string MeetingConnecting => Get();
    public static string MeetingWaitingApproval => Get();
    public static string MeetingNotStarted => Get();
    public static string MeetingAlreadyOpen => Get();
    public static string MeetingStartFailed(string message) => Format(message);
    public static string MeetingJoinFailed(string message) => Format(message);
    public static string MeetingErrorReserved => Get();
    public static string MeetingErrorOpen => Get();
    public static string MeetingErrorNoRoom => Get();
    public static string MeetingErrorPassword => Get();
    public static string MeetingErrorRejected => Get();
    public static string MeetingFull => Get();
    public static string MeetingEndedHost => Get();
    public static string MeetingEndedLimit => Get();
    public static string MeetingEndedRemoved => Get();
    public static string MeetingEndedClosed => Get();
    public static string MeetingEnd => Get();
    public static string MeetingLeave => Get();
    public static string MeetingEndConfirm => Get();
    public static string MeetingCopyInvite => Get();
    /// <summary>
    /// meetingId is {0} and password is {1}.
    /// </summary>
    public static string MeetingInvite(string meetingId, string password) => Format(meetingId, password);
    public static string MeetingInviteCopied => Get();
    public static string MeetingViewGrid => Get();
    public static string MeetingViewSpeaker => Get();
    public static string MeetingMicOn => Get();
    public static string MeetingMicOff => Get();
    public static string MeetingMicRestricted => Get();
    public static string CameraOn => Get();
    public static string CameraOff => Get();
    public static string MeetingCameraRestricted => Get();
    public static string MeetingBackground => Get();
    public static string MeetingBackgroundNone => Get();
    public static string MeetingBackgroundBlur => Get();
    public static string MeetingBackgroundPicture => Get();
    public static string MeetingBackgroundPictures => Get();
    public static string MeetingBackgroundPictureFailed(string message) => Format(message);
    public static string MeetingBlurLevel => Get();
    public static string MeetingShareScreen => Get();
    public static string MeetingShareRestricted => Get();
    public static string MeetingShareStop => Get();
    public static string MeetingShareSelf => Get();
    public static string MeetingShareStarted(string name) => Format(name);
    public static string MeetingShareTakenOver(string name) => Format(name);
    public static string MeetingShareStoppedByHost => Get();
    public static string MeetingRaiseHand => Get();
    public static string MeetingLowerHand => Get();
    public static string MeetingHandRaised => Get();
    /// <summary>
    /// The participant's name fills {0}, as it does in MeetingWantsToJoin, MeetingJoined and
    /// MeetingLeft.
    /// </summary>
    public static string MeetingWantsToSpeak(string name) => Format(name);
    public static string MeetingGiveFloor => Get();
    public static string MeetingParticipants => Get();
    public static string MeetingYou(string name) => Format(name);
    public static string MeetingOrganizer => Get();
    public static string MeetingOldVersion => Get();
    public static string MeetingOldVersionNote => Get();
    public static string MeetingWaitingRoom => Get();
    public static string MeetingAdmit => Get();
    public static string MeetingReject => Get();
    public static string MeetingWantsToJoin(string name) => Format(name);
    public static string MeetingJoined(string name) => Format(name);
    public static string MeetingLeft(string name) => Format(name);
    public static string MeetingPermissionsHeading => Get();
    public static string MeetingPermissionsMenu => Get();
    public static string MeetingMuteAll => Get();
    public static string MeetingMute => Get();
    public static string MeetingRemove => Get();
    public static string MeetingRemoveConfirm(string name) => Format(name);
    public static string MeetingMutedByHost => Get();
    public static string MeetingMicNotAllowed => Get();
    public static string MeetingCameraNotAllowed => Get();
    public static string MeetingShareNotAllowed => Get();
    public static string MeetingChatNotAllowed => Get();
    public static string MeetingMicRevoked => Get();
    public static string MeetingCameraRevoked => Get();
    public static string MeetingShareRevoked => Get();
    public static string MeetingMicAllowed => Get();
    public static string MeetingCameraAllowed => Get();
    public static string MeetingShareAllowed => Get();
    public static string MeetingChatAllowed => Get();
    public static string MeetingMicFailed(string problem) => Format(problem);
    public static string MeetingNoEcho => Get();
    public static string MeetingChatPlaceholder => Get();
    /// <summary>
    /// minutes fills {0} as a culture-formatted number.
    /// </summary>
    public static string MeetingLimitWarning(int minutes) => Format(minutes);
    public static string MeetingTimeLeft(string time) => Format(time);
    public static string MeetingLicensed => Get();
    public static string MeetingLicenseFallback(string problem) => Format(problem);
    public static string MeetingRecord => Get();
    public static string MeetingRecordStop => Get();
    public static string MeetingRecordingTime(string elapsed) => Format(elapsed);
    public static string MeetingBeingRecorded => Get();
    public static string MeetingRecordStarted => Get();
    public static string MeetingRecordStartedByHost => Get();
    public static string MeetingRecordStoppedByHost => Get();
    public static string MeetingRecordStoppedAtEnd => Get();
    public static string MeetingRecordSaved(string path) => Format(path);
    public static string MeetingRecordOpenFolder => Get();
    public static string MeetingRecordFailed(string reason) => Format(reason);
    public static string MeetingRecordNoSpace => Get();
    /// <summary>
    /// Several names arrive as one preformatted string in {0}.
    /// </summary>
    public static string MeetingRecordOldVersion(string names) => Format(names);

    // Meeting captions
    public static string CaptionsButtonOn => Get();
    public static string CaptionsButtonOff => Get();
    public static string CaptionsLanguage => Get();
    public static string CaptionsReadIn => Get();
    public static string CaptionsSpeakIn => Get();
    public static string CaptionsNoTranslate => Get();
    public static string CaptionsPrivacy => Get();
    public static string CaptionsNeedLicense => Get();
    /// <summary>
    /// name fills {0}.
    /// </summary>
    public static string CaptionsOldVersion(string name) => Format(name);
    public static string CaptionsTurnedOff => Get();
    public static string CaptionsUnavailable => Get();
    public static string CaptionsQuota => Get();
    public static string CaptionsServiceError => Get();

    // Planned meetings
    public static string MeetingPlannedTitle => Get();
    public static string MeetingPlanDialogNew => Get();
    public static string MeetingPlanDialogEdit => Get();
    public static string MeetingPlanSubject => Get();
    public static string MeetingPlanDate => Get();
    public static string MeetingPlanTime => Get();
    public static string MeetingPlanDuration => Get();
    /// <summary>
    /// minutes fills {0} as a number; any unit comes from the text.
    /// </summary>
    public static string MeetingPlanMinutes(int minutes) => Format(minutes);
    public static string MeetingPlanRepeat => Get();
    public static string MeetingRepeatNone => Get();
    public static string MeetingRepeatDaily => Get();
    public static string MeetingRepeatWeekdays => Get();
    public static string MeetingRepeatWeekly => Get();
    public static string MeetingRepeatMonthly => Get();
    public static string MeetingPlanRecipients => Get();
    public static string MeetingPlanRecipientsHint => Get();
    public static string MeetingPlanCopyMe => Get();
    public static string MeetingPlanMuteOnEntry => Get();
    /// <summary>
    /// email fills {0}.
    /// </summary>
    public static string MeetingPlanSender(string email) => Format(email);
    public static string MeetingPlanSenderNone => Get();
    public static string MeetingPlanChangeSender => Get();
    public static string MeetingPlanSaveSend => Get();
    public static string MeetingPlanSave => Get();
    public static string MeetingPlanSubjectMissing => Get();
    public static string MeetingPlanLink => Get();
    /// <summary>
    /// address fills {0} exactly as it was entered.
    /// </summary>
    public static string MeetingPlanBadEmail(string address) => Format(address);
    public static string MeetingPlanTooMany => Get();
    public static string MeetingPlanMonthDay => Get();
    public static string MeetingPlanPast => Get();
    /// <summary>
    /// subject is {0}, when {1}, meetingId {2} and password {3}. A fifth value would not fit
    /// Format's four slots.
    /// </summary>
    public static string MeetingPlanInviteText(string subject, string when, string meetingId, string password) => Format(subject, when, meetingId, password);
    /// <summary>
    /// count is an int in {0}.
    /// </summary>
    public static string MeetingPlanSent(int count) => Format(count);
    public static string MeetingPlanMailOff => Get();
    public static string MeetingPlanSendFailed(string reason) => Format(reason);
    public static string MeetingPlanNetwork => Get();
    public static string MeetingPlanUnsupported => Get();
    public static string MeetingPlanLimit => Get();
    /// <summary>
    /// subject fills {0}.
    /// </summary>
    public static string MeetingPlanDeleteConfirm(string subject) => Format(subject);
    public static string MeetingPlanDeleteOffline(string reason) => Format(reason);
    public static string MeetingVerifyTitle => Get();
    public static string MeetingVerifyIntro => Get();
    public static string MeetingVerifyEmail => Get();
    public static string MeetingVerifySend => Get();
    public static string MeetingVerifyCode => Get();
    public static string MeetingVerifyConfirm => Get();
    public static string MeetingVerifySent(string email) => Format(email);
    public static string MeetingVerifyFailed(string reason) => Format(reason);
    public static string MeetingVerifyWrongCode => Get();
    public static string MeetingReminderTitle => Get();
    /// <summary>
    /// The number comes first here: minutes is {0} and subject is {1}.
    /// </summary>
    public static string MeetingReminder(int minutes, string subject) => Format(minutes, subject);
    public static string MeetingReminderStart => Get();
    public static string MeetingReminderDismiss => Get();

    // Main window and settings
    public static string MainSupportTab => Get();
    public static string MainMeetingsTab => Get();
    public static string MainRecordingsTab => Get();
    public static string MainSettingsTab => Get();
    public static string MainThisComputer => Get();
    public static string MainYourId => Get();
    public static string MainYourPassword => Get();
    public static string MainPartnerId => Get();
    public static string MainConnect => Get();
    public static string MainYourName => Get();
    public static string MainMeetingStart => Get();
    public static string MainMeetingJoin => Get();
    public static string MainMeetingId => Get();
    public static string MainPlanNew => Get();
    public static string MainPlanEdit => Get();
    public static string MainPlanDelete => Get();
    public static string MainPlanStart => Get();
    public static string SettingsRelay => Get();
    public static string SettingsLanguage => Get();
    public static string SettingsRecord => Get();
    public static string SettingsRecordFolder => Get();
    public static string SettingsKeepDays => Get();
    public static string SettingsUpdateUrl => Get();
    public static string SettingsSave => Get();
    public static string SettingsSaved => Get();
    public static string ConnectRefusedPassword => Get();
    public static string ConnectRefusedUnknown => Get();
    public static string ConnectionClosedByPeer => Get();
    /// <summary>
    /// The host sends this when a restart is requested but no Restart handler is set.
    /// </summary>
    public static string RestartUnavailable => Get();
    /// <summary>
    /// The host sends this as a Notice when elevation is requested on an elevated host or when no
    /// Elevate handler is set.
    /// </summary>
    public static string HostAlreadyElevated => Get();
    /// <summary>
    /// path is {0} and size is {1}.
    /// </summary>
    public static string RecordingSaved(string path, string size) => Format(path, size);
    public static string UpdateOffer(string version) => Format(version);
    public static string UpdateInstallNow => Get();
    public static string ServiceRunning => Get();
    public static string ServiceStopped => Get();
    public static string ServiceNeedsElevation => Get();
    /// <summary>
    /// The viewer's name fills {0}. The text appears in the host's recording note, together with
    /// HostRecordingStopped.
    /// </summary>
    public static string HostRecordingStarted(string name) => Format(name);
    public static string HostRecordingStopped(string name) => Format(name);
    public static string MeetingCameraFailed(string message) => Format(message);
    public static string MeetingShareWindowClosed => Get();
    public static string MeetingShareBar(string name) => Format(name);
    public static string MeetingPermissionMicrophone => Get();
    public static string MeetingPermissionCamera => Get();
    public static string MeetingPermissionScreen => Get();
    public static string LicenseInvalid => Get();
    /// <summary>
    /// code fills {0}.
    /// </summary>
    public static string LicenseUnverified(string code) => Format(code);
    public static string MainPlanCopy => Get();
    /// <summary>
    /// The host throws this for every file request while file access is off, so the viewer receives
    /// it as a FileError.
    /// </summary>
    public static string FilesNotAllowed => Get();
    /// <summary>
    /// The rejected name or path fills {0}, exactly as the viewer sent it.
    /// </summary>
    public static string InvalidFileName(string name) => Format(name);
    /// <summary>
    /// Reported when a file to run differs in length or SHA-256 from what the viewer announced.
    /// </summary>
    public static string RunCheckFailed => Get();
    /// <summary>
    /// The started file's name fills {0}; the text is returned with a true RunResult.
    /// </summary>
    public static string RunStarted(string name) => Format(name);
    public static string ChatYou => Get();
    /// <summary>
    /// A new member also needs an English entry. Otherwise no template includes it, and it shows
    /// its own name until a catalog supplies the text.
    /// </summary>
    public static string PeerMicOn => Get();
}
