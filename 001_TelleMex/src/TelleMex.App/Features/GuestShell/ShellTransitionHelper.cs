using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace TelleMex.App.Features.GuestShell
{
    /// <summary>
    /// Clones the appropriate Storyboard from the target's or the application's resources,
    /// applies it to the target element, and optionally calls callback when it completes.
    /// </summary>
    public static class ShellTransitionHelper
    {
        public static void PlayEnter(FrameworkElement target)
        {
            if (target.Resources["ShellEnterStoryboard"] is not Storyboard sb)
            {
                if (TryFindInApp("ShellEnterStoryboard") is not { } sb2) return;
                sb = sb2;
            }
            var clone = sb.Clone();
            Storyboard.SetTarget(clone, target);
            clone.Begin();
        }

        public static void PlayExit(FrameworkElement target, Action? onCompleted = null)
        {
            if (TryFindInApp("ShellExitStoryboard") is not { } sb)
            {
                onCompleted?.Invoke();
                return;
            }
            var clone = sb.Clone();
            Storyboard.SetTarget(clone, target);
            if (onCompleted is not null)
                clone.Completed += (_, _) => onCompleted();
            clone.Begin();
        }

        private static Storyboard? TryFindInApp(string key) =>
            Application.Current?.TryFindResource(key) as Storyboard;
    }
}
