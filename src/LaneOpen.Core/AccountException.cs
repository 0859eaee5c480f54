namespace LaneOpen.Core;

/// <summary>Why the account surface said no, in the one vocabulary the app speaks.</summary>
public enum AccountFailureKind
{
    InvalidEmail,
    TooSoon,
    DailyLimit,
    MailFailed,
    Unavailable,
    InvalidCode,
    TooManyDevices,
    NotSignedIn,
    NotEntitled,
}

/// <summary>A refused or failed account call. <see cref="RetryAfter"/> is in seconds, <see cref="Reason"/> is the
/// server's word for a refused lane, and <see cref="Devices"/> names the account's devices when there are too many.</summary>
public sealed class AccountException : Exception
{
    public AccountFailureKind Kind { get; }
    public int RetryAfter { get; }
    public string Reason { get; }
    public IReadOnlyList<string> Devices { get; }

    /// <summary>
    /// Devices is never null: a missing list becomes empty. The message is only the kind's name, so
    /// callers read Kind, RetryAfter, Reason and Devices for detail.
    /// </summary>
    public AccountException(AccountFailureKind kind, int retryAfter = 0, string reason = "",
        IReadOnlyList<string>? devices = null) : base(kind.ToString())
    {
        Kind = kind;
        RetryAfter = retryAfter;
        Reason = reason;
        Devices = devices ?? [];
    }
}
