/*
 * Animation durations for the launcher. Each one drops to zero when Windows client-area animations
 * are turned off, so transitions happen instantly.
 */
using System;
using System.Windows;

namespace TelleMex.App;

internal static class LauncherMotion
{
	/// <summary>
	/// True when the system setting disables client-area animations.
	/// </summary>
	public static bool ReduceMotion => !SystemParameters.ClientAreaAnimation;

	public static TimeSpan Fast => ReduceMotion ? TimeSpan.Zero : TimeSpan.FromMilliseconds(120.0);
	public static TimeSpan Standard => ReduceMotion ? TimeSpan.Zero : TimeSpan.FromMilliseconds(180.0);
	public static TimeSpan Emphasized => ReduceMotion ? TimeSpan.Zero : TimeSpan.FromMilliseconds(260.0);
	public static TimeSpan OverlayIn => ReduceMotion ? TimeSpan.Zero : TimeSpan.FromMilliseconds(200.0);
	public static TimeSpan OverlayOut => ReduceMotion ? TimeSpan.Zero : TimeSpan.FromMilliseconds(140.0);
}
