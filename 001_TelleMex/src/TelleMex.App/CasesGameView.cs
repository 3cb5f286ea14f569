using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelleMex.App;

public sealed class CasesGameView : CasinoGameBase
{
	private int balance;

	private bool busy;

	private readonly List<(int id, string name, int price)> cases = new List<(int, string, int)>();

	private int selectedCase = -1;

	private TextBlock balanceLbl = new TextBlock();

	private TextBlock resultLbl = new TextBlock();

	private TextBlock selectedLbl = new TextBlock();

	private StackPanel casesPanel = new StackPanel();

	private StackPanel historyPanel = new StackPanel();

	private Button openBtn = new Button();

	public CasesGameView(CasinoApiClient api)
		: base(api)
	{
	}

	protected override void BuildUi()
	{
		openBtn = ActionBtn("📦 Otwórz skrzynkę", new SolidColorBrush(Color.FromRgb(184, 134, 11)));
		openBtn.IsEnabled = false;
		openBtn.Opacity = 0.5;
		casesPanel = new StackPanel();
		resultLbl = new TextBlock
		{
			FontSize = 14.0,
			HorizontalAlignment = HorizontalAlignment.Center,
			Foreground = CasinoHub.BrMuted,
			Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
		};
		selectedLbl = new TextBlock
		{
			FontSize = 13.0,
			Foreground = CasinoHub.BrMuted
		};
		balanceLbl = new TextBlock
		{
			FontSize = 13.0,
			Foreground = CasinoHub.BrGold,
			FontWeight = FontWeights.SemiBold
		};
		historyPanel = new StackPanel();
		openBtn.Click += async delegate
		{
			await OpenAsync();
		};
		StackPanel stackPanel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
		};
		stackPanel.Children.Add(Label("Saldo", 12.0));
		balanceLbl.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
		stackPanel.Children.Add(balanceLbl);
		StackPanel stackPanel2 = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
		};
		stackPanel2.Children.Add(Label("Wybrano:", 12.0));
		selectedLbl.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
		stackPanel2.Children.Add(selectedLbl);
		StackPanel stackPanel3 = new StackPanel
		{
			Margin = new Thickness(16.0)
		};
		stackPanel3.Children.Add(Heading("📦 Skrzynki"));
		stackPanel3.Children.Add(Card(casesPanel));
		StackPanel stackPanel4 = new StackPanel();
		stackPanel4.Children.Add(stackPanel);
		stackPanel4.Children.Add(stackPanel2);
		stackPanel4.Children.Add(openBtn);
		stackPanel4.Children.Add(resultLbl);
		stackPanel3.Children.Add(Card(stackPanel4));
		StackPanel stackPanel5 = new StackPanel();
		stackPanel5.Children.Add(Heading("Historia"));
		stackPanel5.Children.Add(historyPanel);
		stackPanel3.Children.Add(Card(stackPanel5));
		base.Content = Scroll(stackPanel3);
		LoadAsync();
	}

	private async Task LoadAsync()
	{
		try
		{
			JsonNode jsonNode = await Api.GetAsync("/api/loot-boxes");
			balance = (jsonNode as JsonObject)?["balance"]?.GetValue<int>() ?? 0;
			JsonArray arr = (jsonNode as JsonObject)?["cases"]?.AsArray() ?? jsonNode as JsonArray;
			if (arr == null)
			{
				return;
			}
			base.Dispatcher.InvokeAsync(delegate
			{
				balanceLbl.Text = $"{balance:N0} TC";
				casesPanel.Children.Clear();
				cases.Clear();
				foreach (JsonNode item in arr)
				{
					int num = item?["id"]?.GetValue<int>() ?? 0;
					string text = item?["name"]?.GetValue<string>() ?? $"Case #{num}";
					int num2 = item?["price"]?.GetValue<int>() ?? 0;
					cases.Add((num, text, num2));
					casesPanel.Children.Add(BuildCaseBtn(num, text, num2));
				}
			});
		}
		catch (Exception ex)
		{
			base.Dispatcher.InvokeAsync(delegate
			{
				resultLbl.Text = "Błąd: " + ex.Message;
				resultLbl.Foreground = CasinoHub.BrRed;
			});
		}
	}

	private Border BuildCaseBtn(int id, string name, int price)
	{
		TextBlock child = new TextBlock
		{
			Text = ("📦 " + name),
			FontSize = 14.0,
			FontWeight = FontWeights.SemiBold,
			Foreground = Brushes.White
		};
		TextBlock child2 = new TextBlock
		{
			Text = $"{price} TC",
			FontSize = 12.0,
			Foreground = CasinoHub.BrGold
		};
		StackPanel child3 = new StackPanel
		{
			Children = 
			{
				child,
				child2
			}
		};
		Border border = new Border
		{
			Background = CasinoHub.BrCard,
			CornerRadius = new CornerRadius(8.0),
			BorderBrush = CasinoHub.BrBorder,
			BorderThickness = new Thickness(1.0),
			Padding = new Thickness(14.0, 10.0, 14.0, 10.0),
			Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
			Cursor = Cursors.Hand,
			Child = child3
		};
		border.MouseLeftButtonUp += delegate
		{
			SelectCase(id, name);
		};
		return border;
	}

	private void SelectCase(int id, string name)
	{
		selectedCase = id;
		base.Dispatcher.InvokeAsync(delegate
		{
			selectedLbl.Text = name;
			SetEnabled(openBtn, on: true);
		});
	}

	private async Task OpenAsync()
	{
		if (busy || selectedCase < 0)
		{
			return;
		}
		busy = true;
		SetEnabled(openBtn, on: false);
		resultLbl.Text = "Otwieram…";
		resultLbl.Foreground = CasinoHub.BrMuted;
		try
		{
			JsonNode jsonNode = await Api.PostAsync("/api/loot-boxes", new
			{
				caseId = selectedCase
			});
			JsonNode err;
			string item;
			if ((err = jsonNode?["error"]) != null)
			{
				base.Dispatcher.InvokeAsync(delegate
				{
					resultLbl.Text = err.GetValue<string>();
					resultLbl.Foreground = CasinoHub.BrRed;
				});
				return;
			}
			item = jsonNode?["item"]?.GetValue<string>();
			if (item == null)
			{
				item = jsonNode?["reward"]?.GetValue<string>() ?? "?";
			}
			string item2 = item;
			int value = jsonNode?["value"]?.GetValue<int>() ?? 0;
			balance = jsonNode?["newBalance"]?.GetValue<int>() ?? balance;
			base.Dispatcher.InvokeAsync(delegate
			{
				resultLbl.Text = $"🎁 Wylosowano: {item2} (+{value} TC)";
				resultLbl.Foreground = CasinoHub.BrGold;
				balanceLbl.Text = $"{balance:N0} TC";
				historyPanel.Children.Insert(0, HistoryItem(item2, $"+{value}", won: true));
				while (historyPanel.Children.Count > 15)
				{
					historyPanel.Children.RemoveAt(historyPanel.Children.Count - 1);
				}
			});
		}
		catch (Exception ex)
		{
			base.Dispatcher.InvokeAsync(delegate
			{
				resultLbl.Text = "Błąd: " + ex.Message;
				resultLbl.Foreground = CasinoHub.BrRed;
			});
		}
		finally
		{
			busy = false;
			base.Dispatcher.InvokeAsync(delegate
			{
				SetEnabled(openBtn, selectedCase >= 0);
			});
		}
	}
}
