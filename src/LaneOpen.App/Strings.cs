using LaneOpen.Core;

namespace LaneOpen.App;

/// <summary>Every text the app shows, in English.</summary>
internal static class Strings
{
    /// <summary>The language the account website mails and shows its pages in.</summary>
    public const string LanguageCode = "en";

    public const string SignInFirst = "Sign in to open the lane.";
    public const string ServiceNoAnswer = "The LaneOpen service gave no answer.";
    public const string ServiceUnavailable = "The LaneOpen service is not running.";
    public const string NoServices = "Switch on at least one service.";
    public const string Checking = "checking…";
    public static string Reachable(long ms) => $"reachable ({ms} ms)";
    public const string NotReachable = "not reachable";
    public const string LaneOpen = "lane open";
    public const string Opening = "opening…";
    public const string LaneClosed = "lane closed";
    public const string SignIn = "Sign in…";
    public const string OpenLane = "Open lane";
    public const string CloseLane = "Close lane";
    public const string Explainer = "Only these services go through the lane.";
    public const string ManageAccount = "Manage account…";
    public const string SignOut = "Sign out";
    public const string StartWithWindows = "Start with Windows";
    public const string CopyDiagnostics = "Copy diagnostics";
    public const string Quit = "Quit";
    public const string SignInTitle = "Sign in to LaneOpen";
    public const string EmailPrompt = "Your email address:";
    public const string SendCode = "Send code";
    public static string CodePrompt(string email) => $"The code mailed to {email}:";

    /// <summary>What to tell the user when the account surface said no.</summary>
    public static string For(AccountException ex) => ex.Kind switch
    {
        AccountFailureKind.InvalidEmail => "That email address doesn't look right.",
        AccountFailureKind.TooSoon => $"A code was just sent. You can ask again in {ex.RetryAfter} seconds.",
        AccountFailureKind.DailyLimit => "Too many codes were asked for today. Try again tomorrow.",
        AccountFailureKind.MailFailed => "The code could not be mailed. Try again later.",
        AccountFailureKind.InvalidCode => "That code is wrong or has expired.",
        AccountFailureKind.TooManyDevices =>
            $"This account is on too many devices already ({string.Join(", ", ex.Devices)}). Remove one under Manage account.",
        AccountFailureKind.NotSignedIn => "You were signed out. Sign in again.",
        AccountFailureKind.NotEntitled => ex.Reason switch
        {
            "unpaid" => "This account has no subscription yet.",
            "expired" => "This account's subscription has ended.",
            _ => $"This account has no lane ({ex.Reason}).",
        },
        _ => "The LaneOpen account service is unavailable. Try again later.",
    };
}
