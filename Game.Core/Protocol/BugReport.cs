/*
 * Defines the bug report message and the rules of its endpoint. Validate runs its checks in a
 * fixed order and returns the message of the first one that fails, or null when all pass. Scrub
 * and KeepEnd work on plain text only, and neither is called by Validate.
 */
namespace Game.Core.Protocol;

/// A player's bug report, sent to BugReports.Path; a crash report uses the category BugReports.Crash.
public sealed record BugReport(
	Guid Id,
	string Category,
	string Text,
	string ClientVersion,
	string Place,
	float X,
	float Y,
	float Z,
	DateTimeOffset Written,
	string Log);

/// The rules of the bug report endpoint and how a report is prepared for sending.
public static partial class BugReports
{
	public const string Path = "/api/bug-report";
	public const string Crash = "crash";

	public const int MaxText = 2000;
	public const int MaxVersion = 64;
	public const int MaxPlace = 96;
	/// The log's cap, in characters.
	public const int MaxLog = 16000;
	/// Five reports per ten minutes.
	public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
	public const int PerWindow = 5;
	/// The largest accepted request body, in bytes.
	public const int MaxBodyBytes = 96 * 1024;
	/// How many trailing log lines a report carries.
	public const int LogLines = 60;

	/// The accepted categories, in order: the token that is sent and the label that is shown.
	public static readonly IReadOnlyList<(string Token, string Label)> Categories =
	[
		("gameplay", "Gameplay"),
		("graphics", "Graphics"),
		("ui", "Menus and windows"),
		("performance", "Performance"),
		("connection", "Connection"),
		(Crash, "Crash"),
		("other", "Something else"),
	];

	/// null when the report is acceptable, otherwise the reason.
	public static string? Validate(BugReport? report)
	{
		if (report is null)
			return "The report is empty.";
		if (report.Id == Guid.Empty)
			return "The report has no id.";
		// A null category fails, and the token match is ordinal and case-sensitive, so "Crash" is
		// rejected while "crash" passes.
		if (report.Category is not { } category || !Categories.Any(c => c.Token == category))
			return "Unknown category.";
		// Whitespace-only text fails, and the length is counted in UTF-16 chars.
		if (string.IsNullOrWhiteSpace(report.Text) || report.Text.Length > MaxText)
			return $"The text must have 1 to {MaxText} characters.";
		// An empty version passes; only null or more than MaxVersion chars fails, and the place
		// and log checks below follow the same rule.
		if (report.ClientVersion is not { } version || version.Length > MaxVersion)
			return "The client version is missing or too long.";
		if (report.Place is not { } place || place.Length > MaxPlace)
			return "The place is missing or too long.";
		// NaN and either infinity fail on any axis.
		if (!float.IsFinite(report.X) || !float.IsFinite(report.Y) || !float.IsFinite(report.Z))
			return "The position is not finite.";
		if (report.Log is not { } log || log.Length > MaxLog)
			return $"The log must have at most {MaxLog} characters.";
		// Rejects the default DateTimeOffset, which is the minimum time at offset zero.
		if (report.Written == default)
			return "The report has no time.";
		return null;
	}

	/// Replaces the player's profile folder in any path and masks anything that looks like an e-mail address.
	public static string Scrub(string text, string? userProfile)
	{
		ArgumentNullException.ThrowIfNull(text);
		if (!string.IsNullOrEmpty(userProfile))
			text = text.Replace(userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
		return EmailPattern().Replace(text, "<email>");
	}

	/// The last characters of an over-long text.
	public static string KeepEnd(string text, int max)
		=> text.Length <= max ? text : text[^max..];

	[System.Text.RegularExpressions.GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
	private static partial System.Text.RegularExpressions.Regex EmailPattern();
}
