/*
 * A WPF view for opening loot cases through a server API. It loads the balance and case list from
 * GET /api/loot-boxes and shows each case as a clickable card. Clicking a card records its id in
 * selectedCase and enables the open button. OpenAsync posts that id to the same endpoint, skipping
 * the request while busy or with no case selected, then shows the reward, updates the balance and
 * prepends a history row. UI changes made from responses go through Dispatcher.InvokeAsync.
 */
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

	/// <summary>
	/// Id, name and price of each loaded case, cleared and refilled together with the case cards on
	/// each load.
	/// </summary>
	private readonly List<(int id, string name, int price)> cases = new List<(int, string, int)>();

	/// <summary>
	/// -1 means no case has been chosen; OpenAsync does nothing while it is negative.
	/// </summary>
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
		// Disabled and dimmed until a case card is clicked.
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
		StackPanel balRow = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
		};
		balRow.Children.Add(Label("Saldo", 12.0));
		balanceLbl.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
		balRow.Children.Add(balanceLbl);
		StackPanel selectedRow = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
		};
		selectedRow.Children.Add(Label("Wybrano:", 12.0));
		selectedLbl.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
		selectedRow.Children.Add(selectedLbl);
		StackPanel root = new StackPanel
		{
			Margin = new Thickness(16.0)
		};
		root.Children.Add(Heading("📦 Skrzynki"));
		root.Children.Add(Card(casesPanel));
		StackPanel openBox = new StackPanel();
		openBox.Children.Add(balRow);
		openBox.Children.Add(selectedRow);
		openBox.Children.Add(openBtn);
		openBox.Children.Add(resultLbl);
		root.Children.Add(Card(openBox));
		StackPanel historyBox = new StackPanel();
		historyBox.Children.Add(Heading("Historia"));
		historyBox.Children.Add(historyPanel);
		root.Children.Add(Card(historyBox));
		base.Content = Scroll(root);
		LoadAsync();
	}

	private async Task LoadAsync()
	{
		try
		{
			JsonNode jsonNode = await Api.GetAsync("/api/loot-boxes");
			// The response may be an object holding "balance" and "cases" or a bare array of
			// cases; a bare array leaves the balance at 0.
			balance = (jsonNode as JsonObject)?["balance"]?.GetValue<int>() ?? 0;
			JsonArray arr = (jsonNode as JsonObject)?["cases"]?.AsArray() ?? jsonNode as JsonArray;
			// Without a case array the UI is left untouched.
			if (arr == null)
			{
				return;
			}
			base.Dispatcher.InvokeAsync(delegate
			{
				balanceLbl.Text = $"{balance:N0} TC";
				// Both the cards and the list are cleared first so a repeated load does not
				// duplicate entries.
				casesPanel.Children.Clear();
				cases.Clear();
				foreach (JsonNode item in arr)
				{
					// Missing fields fall back per case, e.g. no id, name or price gives id 0,
					// name "Case #0" and price 0.
					int id = item?["id"]?.GetValue<int>() ?? 0;
					string name = item?["name"]?.GetValue<string>() ?? $"Case #{id}";
					int price = item?["price"]?.GetValue<int>() ?? 0;
					cases.Add((id, name, price));
					casesPanel.Children.Add(BuildCaseBtn(id, name, price));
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
		TextBlock nameLbl = new TextBlock
		{
			Text = ("📦 " + name),
			FontSize = 14.0,
			FontWeight = FontWeights.SemiBold,
			Foreground = Brushes.White
		};
		TextBlock priceLbl = new TextBlock
		{
			Text = $"{price} TC",
			FontSize = 12.0,
			Foreground = CasinoHub.BrGold
		};
		StackPanel info = new StackPanel
		{
			Children = 
			{
				nameLbl,
				priceLbl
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
			Child = info
		};
		// Each card's handler captures its own id and name, so a click selects exactly that case.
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
		// Disabled for the duration of the request; the finally block re-enables it while a case
		// is selected.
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
			// A response carrying "error" shows that message in red and leaves the balance and
			// history unchanged.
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
			// The reward name falls back to the "reward" field and then to "?".
			if (item == null)
			{
				item = jsonNode?["reward"]?.GetValue<string>() ?? "?";
			}
			int value = jsonNode?["value"]?.GetValue<int>() ?? 0;
			// A missing newBalance keeps the previous balance.
			balance = jsonNode?["newBalance"]?.GetValue<int>() ?? balance;
			base.Dispatcher.InvokeAsync(delegate
			{
				resultLbl.Text = $"🎁 Wylosowano: {item} (+{value} TC)";
				resultLbl.Foreground = CasinoHub.BrGold;
				balanceLbl.Text = $"{balance:N0} TC";
				// Every successful opening is logged as a win showing +value, newest first, with
				// the list trimmed to 15 entries.
				historyPanel.Children.Insert(0, HistoryItem(item, $"+{value}", won: true));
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
