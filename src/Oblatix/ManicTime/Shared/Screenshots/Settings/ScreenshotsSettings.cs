namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// A null <paramref name="Dir"/> means the default screenshots folder in the data folder.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, string? ThumbnailsDir, int? KeepDays, bool IsConfigured);
