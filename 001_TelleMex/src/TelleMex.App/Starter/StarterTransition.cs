using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TelleMex.Core;

namespace TelleMex.App.Starter;

/// <summary>
/// Places the main window where the starter was and reveals its content. Every failure here is only
/// logged, and the content is forced visible so it can never stay hidden.
/// </summary>
public static class StarterTransition
{
	/// <summary>
	/// Centres the main window on the starter's centre and clamps it to the virtual screen. For
	/// example, a 400-wide starter at Left 100 has its centre at 300, so a 1200-wide main window
	/// gets left -300, which is clamped to VirtualScreenLeft.
	/// </summary>
	public static void PlaceOver(Window main, Window starter)
	{
		try
		{
			// A NaN Width or Height means the window sizes to its content, so no centre can be
			// computed. A maximized or minimized starter is skipped because its Left and Top are
			// not where it is shown.
			if (!double.IsNaN(main.Width) && !double.IsNaN(main.Height) && starter.WindowState == WindowState.Normal)
			{
				double centerX = starter.Left + starter.ActualWidth / 2.0;
				double centerY = starter.Top + starter.ActualHeight / 2.0;
				double left = centerX - main.Width / 2.0;
				double top = centerY - main.Height / 2.0;
				double virtualScreenLeft = SystemParameters.VirtualScreenLeft;
				double virtualScreenTop = SystemParameters.VirtualScreenTop;
				double virtualScreenWidth = SystemParameters.VirtualScreenWidth;
				double virtualScreenHeight = SystemParameters.VirtualScreenHeight;
				// A window wider than the virtual screen keeps its centred left. A window taller
				// than the screen is pinned to the top edge instead.
				if (main.Width <= virtualScreenWidth)
				{
					left = Math.Clamp(left, virtualScreenLeft, virtualScreenLeft + virtualScreenWidth - main.Width);
				}
				if (main.Height <= virtualScreenHeight)
				{
					top = Math.Clamp(top, virtualScreenTop, virtualScreenTop + virtualScreenHeight - main.Height);
				}
				else
				{
					top = virtualScreenTop;
				}
				// Without Manual, the startup location setting would override the Left and Top set
				// below when the window is shown.
				main.WindowStartupLocation = WindowStartupLocation.Manual;
				main.Left = left;
				main.Top = top;
			}
		}
		catch (Exception ex)
		{
			StarterLoader.Log("place main: " + ex.Message);
		}
	}

	/// <summary>
	/// Hides the content and starts the reveal once, on the first ContentRendered. If that event
	/// never arrives, the reveal starts after 1.5 s. The started flag makes the second trigger a
	/// no-op.
	/// </summary>
	public static void PrepareReveal(Window main, bool reduceMotion)
	{
		FrameworkElement root = main.Content as FrameworkElement;
		if (root == null)
		{
			return;
		}
		try
		{
			root.Opacity = 0.0;
			bool started = false;
			DispatcherTimer fallback = new DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(1500.0)
			};
			void Begin()
			{
				if (started)
				{
					return;
				}
				started = true;
				fallback.Stop();
				try
				{
					if (reduceMotion)
					{
						RunQuick(root);
					}
					else
					{
						Run(root);
					}
				}
				catch (Exception ex)
				{
					StarterLoader.Log("reveal: " + ex.Message);
					// The animation is cleared first because an active animation would override
					// the local value of 1.
					root.BeginAnimation(UIElement.OpacityProperty, null);
					root.Opacity = 1.0;
				}
			}
			main.ContentRendered += delegate
			{
				Begin();
			};
			fallback.Tick += delegate
			{
				Begin();
			};
			fallback.Start();
		}
		catch (Exception ex)
		{
			StarterLoader.Log("reveal prepare: " + ex.Message);
			root.Opacity = 1.0;
		}
	}

	private static void RunQuick(FrameworkElement root)
	{
		// The local value is set to 1 before animating. Because of FillBehavior.Stop, opacity
		// falls back to this value when the fade ends.
		root.Opacity = 1.0;
		root.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(150.0))
		{
			FillBehavior = FillBehavior.Stop
		});
	}

	private static void Run(FrameworkElement root)
	{
		CubicEase cubicEase = new CubicEase
		{
			EasingMode = EasingMode.EaseOut
		};
		root.Opacity = 1.0;
		root.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(380.0))
		{
			EasingFunction = cubicEase,
			FillBehavior = FillBehavior.Stop
		});
		// The restore actions put back the original transforms after 950 ms. The longest motion
		// ends well before that: the scale ends at 480 ms and the last child at 210 + 420 = 630
		// ms.
		List<Action> restore = new List<Action>();
		Point renderTransformOrigin = root.RenderTransformOrigin;
		Transform oldRootTransform = root.RenderTransform;
		// Only a root without a real transform gets the scale, so an existing transform is never
		// replaced.
		if (IsIdentity(oldRootTransform))
		{
			ScaleTransform scale = new ScaleTransform(0.97, 0.97);
			root.RenderTransformOrigin = new Point(0.5, 0.5);
			root.RenderTransform = scale;
			DoubleAnimation doubleAnimation = new DoubleAnimation(0.97, 1.0, TimeSpan.FromMilliseconds(480.0))
			{
				EasingFunction = cubicEase
			};
			scale.BeginAnimation(ScaleTransform.ScaleXProperty, doubleAnimation);
			scale.BeginAnimation(ScaleTransform.ScaleYProperty, doubleAnimation);
			restore.Add(delegate
			{
				root.RenderTransform = oldRootTransform;
				root.RenderTransformOrigin = renderTransformOrigin;
			});
		}
		if (root is Panel panel)
		{
			int position = 0;
			foreach (UIElement child in panel.Children)
			{
				Transform old;
				// Position counts every child, including skipped ones, because the increment runs
				// first. The first child never animates. Only positions 2 to 4 animate, with
				// delays of 70, 140 and 210 ms. Children that are hidden or already animated are
				// left alone.
				if (position++ == 0 || position > 4 || child.Visibility != Visibility.Visible || child.HasAnimatedProperties)
				{
					continue;
				}
				TimeSpan delay = TimeSpan.FromMilliseconds(70 * (position - 1));
				double opacity = child.Opacity;
				DoubleAnimationUsingKeyFrames doubleAnimationUsingKeyFrames = new DoubleAnimationUsingKeyFrames
				{
					FillBehavior = FillBehavior.Stop
				};
				doubleAnimationUsingKeyFrames.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
				doubleAnimationUsingKeyFrames.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(delay)));
				// The last keyframe returns to the child's own opacity rather than 1, so a
				// semi-transparent child keeps its level.
				doubleAnimationUsingKeyFrames.KeyFrames.Add(new EasingDoubleKeyFrame(opacity, KeyTime.FromTimeSpan(delay + TimeSpan.FromMilliseconds(360.0)), cubicEase));
				child.BeginAnimation(UIElement.OpacityProperty, doubleAnimationUsingKeyFrames);
				if (IsIdentity(child.RenderTransform))
				{
					old = child.RenderTransform;
					// Start offsets are: position 2 starts 10 above; position 3 starts 8 + 6 = 14
					// below; position 4 starts 20 below.
					TranslateTransform translateTransform = new TranslateTransform(0.0, position switch
					{
						2 => -10, 
						_ => 8 + 6 * (position - 2), 
					});
					child.RenderTransform = translateTransform;
					translateTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(translateTransform.Y, 0.0, TimeSpan.FromMilliseconds(420.0))
					{
						BeginTime = delay,
						EasingFunction = cubicEase
					});
					restore.Add(delegate
					{
						child.RenderTransform = old;
					});
				}
			}
		}
		DispatcherTimer done = new DispatcherTimer
		{
			Interval = TimeSpan.FromMilliseconds(950.0)
		};
		done.Tick += delegate
		{
			done.Stop();
			// Each restore is wrapped separately, so one failure does not skip the others.
			foreach (Action item in restore)
			{
				try
				{
					item();
				}
				catch (Exception)
				{
				}
			}
		};
		done.Start();
	}

	/// <summary>
	/// A null transform, Transform.Identity, or an identity MatrixTransform counts as "no
	/// transform". Any other type counts as in use, even when its value is identity, for example a
	/// ScaleTransform(1, 1).
	/// </summary>
	private static bool IsIdentity(Transform t)
	{
		if (t != null && t != Transform.Identity)
		{
			return t.Value.IsIdentity && t is MatrixTransform;
		}
		return true;
	}
}
