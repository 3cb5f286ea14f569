/*
 * A WPF view for blackjack played against a server API. BuildUi lays out the table, bet controls
 * and history, then loads the balance and bet limits from GET /api/blackjack. Deal and
 * hit/stand/double are posted to the same endpoint, and each JSON response is rendered as it
 * arrives. The server runs the game, while the view keeps only the open round id, the stake of
 * that round and the last known balance. The busy flag makes deal and action clicks return early
 * while a request is in flight, and activeRoundId is set by a deal and cleared by FinishRound once
 * a response's state ends the round.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelleMex.App;

public sealed class BlackjackGameView : CasinoGameBase
{
	/// <summary>
	/// Last known balance in TC, set from the load response and from newBalance when a round ends;
	/// the max-bet shortcut uses it as a ceiling.
	/// </summary>
	private int balance;

	/// <summary>
	/// Default bet limits; LoadAsync replaces them with the server's config when present.
	/// </summary>
	private int minBet = 10;

	private int maxBet = 500;

	/// <summary>
	/// Stake edited by the bet box and the halve/double/max shortcuts, always passed through
	/// ClampBet with minBet and maxBet before it is stored.
	/// </summary>
	private int bet = 50;

	/// <summary>
	/// Stake of the round in play, copied from bet at deal and doubled after an accepted double, so
	/// the history shows the real amount lost.
	/// </summary>
	private int roundBet;

	private TextBlock balanceLbl = new TextBlock();

	private TextBlock statusLbl = new TextBlock();

	private TextBlock playerHandLbl = new TextBlock();

	private TextBlock dealerHandLbl = new TextBlock();

	private TextBox betTb = new TextBox();

	private Button dealBtn = new Button();

	private Button hitBtn = new Button();

	private Button standBtn = new Button();

	private Button doubleBtn = new Button();

	private StackPanel historyPanel = new StackPanel();

	/// <summary>
	/// True while a deal or action request is awaiting its response; both handlers return early
	/// while it is set.
	/// </summary>
	private bool busy;

	/// <summary>
	/// Null when no round is open; ActionAsync ignores clicks while it is null, and the deal button
	/// is re-enabled only when it is null.
	/// </summary>
	private string? activeRoundId;

	public BlackjackGameView(CasinoApiClient api)
		: base(api)
	{
	}

	protected override void BuildUi()
	{
		balanceLbl = new TextBlock
		{
			FontSize = 13.0,
			Foreground = CasinoHub.BrGold,
			FontWeight = FontWeights.SemiBold
		};
		historyPanel = new StackPanel();
		betTb = BetInput(bet, minBet, maxBet);
		// Only text that parses as an int updates bet, so typing letters leaves the previous stake
		// in place.
		betTb.TextChanged += delegate
		{
			if (int.TryParse(betTb.Text, out var value))
			{
				bet = ClampBet(value, minBet, maxBet);
			}
		};
		dealBtn = ActionBtn("🃏 Rozdaj", new SolidColorBrush(Color.FromRgb(26, 80, 154)));
		dealBtn.Click += async delegate
		{
			await DealAsync();
		};
		hitBtn = ActionBtn("👊 Dobierz", new SolidColorBrush(Color.FromRgb(10, 106, 64)));
		standBtn = ActionBtn("✋ Stój", new SolidColorBrush(Color.FromRgb(188, 68, 68)));
		doubleBtn = ActionBtn("2× Double", new SolidColorBrush(Color.FromRgb(128, 64, 0)));
		hitBtn.Click += async delegate
		{
			await ActionAsync("hit");
		};
		standBtn.Click += async delegate
		{
			await ActionAsync("stand");
		};
		doubleBtn.Click += async delegate
		{
			await ActionAsync("double");
		};
		// Halve, double and max callbacks each write the new stake back to the box, which raises
		// TextChanged and clamps it again; e.g. bet 50 halved gives ClampBet(25, 10, 500), and max
		// with balance 300 gives ClampBet(300, 10, 500).
		Border betBar = BetRow(betTb, minBet, maxBet, delegate
		{
			bet = ClampBet(bet / 2, minBet, maxBet);
			betTb.Text = bet.ToString();
		}, delegate
		{
			bet = ClampBet(bet * 2, minBet, maxBet);
			betTb.Text = bet.ToString();
		}, delegate
		{
			bet = ClampBet(Math.Min(maxBet, balance), minBet, maxBet);
			betTb.Text = bet.ToString();
		});
		StackPanel actionRow = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
		};
		actionRow.Children.Add(hitBtn);
		actionRow.Children.Add(standBtn);
		actionRow.Children.Add(doubleBtn);
		standBtn.MinWidth = (doubleBtn.MinWidth = 90.0);
		hitBtn.MinWidth = 90.0;
		// Hit, stand and double start disabled and dimmed until a deal opens a round.
		standBtn.IsEnabled = (doubleBtn.IsEnabled = (hitBtn.IsEnabled = false));
		standBtn.Opacity = (doubleBtn.Opacity = (hitBtn.Opacity = 0.5));
		standBtn.Margin = (doubleBtn.Margin = new Thickness(8.0, 0.0, 0.0, 0.0));
		StackPanel balRow = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
		};
		balRow.Children.Add(Label("Saldo", 12.0));
		balanceLbl.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
		balRow.Children.Add(balanceLbl);
		StackPanel root = new StackPanel
		{
			Margin = new Thickness(16.0)
		};
		root.Children.Add(Heading("🃏 Blackjack"));
		playerHandLbl = new TextBlock
		{
			FontSize = 24.0,
			Foreground = Brushes.White,
			FontFamily = new FontFamily("Consolas"),
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0.0, 6.0, 0.0, 2.0)
		};
		dealerHandLbl = new TextBlock
		{
			FontSize = 24.0,
			Foreground = CasinoHub.BrMuted,
			FontFamily = new FontFamily("Consolas"),
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0.0, 6.0, 0.0, 2.0)
		};
		statusLbl = new TextBlock
		{
			FontSize = 13.0,
			HorizontalAlignment = HorizontalAlignment.Center,
			Foreground = CasinoHub.BrMuted
		};
		StackPanel dealerBox = new StackPanel();
		dealerBox.Children.Add(Label("Krupier", 12.0));
		dealerBox.Children.Add(dealerHandLbl);
		StackPanel playerBox = new StackPanel();
		playerBox.Children.Add(Label("Ty", 12.0));
		playerBox.Children.Add(playerHandLbl);
		StackPanel tableBox = new StackPanel();
		tableBox.Children.Add(dealerBox);
		tableBox.Children.Add(Separator());
		tableBox.Children.Add(playerBox);
		tableBox.Children.Add(statusLbl);
		root.Children.Add(Card(tableBox));
		StackPanel betBox = new StackPanel();
		betBox.Children.Add(betBar);
		betBox.Children.Add(balRow);
		betBox.Children.Add(dealBtn);
		betBox.Children.Add(actionRow);
		root.Children.Add(Card(betBox));
		StackPanel historyBox = new StackPanel();
		historyBox.Children.Add(Heading("Historia"));
		historyBox.Children.Add(historyPanel);
		root.Children.Add(Card(historyBox));
		base.Content = Scroll(root);
		// Started without awaiting; LoadAsync catches its own errors and shows them in the status
		// label.
		LoadAsync();
	}

	private async Task LoadAsync()
	{
		try
		{
			JsonNode jsonNode = await Api.GetAsync("/api/blackjack");
			if (jsonNode != null)
			{
				// A missing balance becomes 0, and missing config fields fall back to 10, 500 and
				// 50.
				balance = jsonNode["balance"]?.GetValue<int>() ?? 0;
				minBet = jsonNode["config"]?["minBet"]?.GetValue<int>() ?? 10;
				maxBet = jsonNode["config"]?["maxBet"]?.GetValue<int>() ?? 500;
				bet = jsonNode["config"]?["defaultBet"]?.GetValue<int>() ?? 50;
				// Setting the box text raises TextChanged, which clamps bet against the limits
				// just loaded.
				base.Dispatcher.InvokeAsync(delegate
				{
					betTb.Text = bet.ToString();
					balanceLbl.Text = $"{balance:N0} TC";
				});
			}
		}
		catch (Exception ex)
		{
			base.Dispatcher.InvokeAsync(() => statusLbl.Text = "Błąd: " + ex.Message);
		}
	}

	private async Task DealAsync()
	{
		if (busy)
		{
			return;
		}
		busy = true;
		SetEnabled(dealBtn, on: false);
		statusLbl.Text = "Rozdaję…";
		try
		{
			// The stake is read from the box at deal time rather than trusting the last
			// TextChanged value.
			bet = ClampBet(ParseBet(betTb), minBet, maxBet);
			JsonNode jsonNode = await Api.PostAsync("/api/blackjack", new
			{
				bet = bet,
				action = "deal"
			});
			JsonNode err;
			string state;
			// A response carrying "error" shows that message and leaves activeRoundId unchanged,
			// so the finally block re-enables deal only if no round was open.
			if ((err = jsonNode?["error"]) != null)
			{
				base.Dispatcher.InvokeAsync(() => statusLbl.Text = err.GetValue<string>());
				return;
			}
			activeRoundId = jsonNode?["roundId"]?.GetValue<string>();
			// The stake is recorded only after the server accepted the deal.
			roundBet = bet;
			ApplyState(jsonNode);
			state = jsonNode?["state"]?.GetValue<string>();
			// These states end the round at the deal itself, e.g. a natural blackjack; otherwise
			// hit, stand and double are enabled.
			bool roundOver = state == "player_bust" || state == "player_blackjack" || state == "complete" || state == "push";
			SetGameButtons(!roundOver);
			if (roundOver)
			{
				FinishRound(jsonNode);
			}
		}
		catch (Exception ex)
		{
			base.Dispatcher.InvokeAsync(() => statusLbl.Text = "Błąd: " + ex.Message);
		}
		finally
		{
			busy = false;
			// Deal stays disabled while a round is open and comes back on here or in FinishRound
			// once activeRoundId is cleared.
			base.Dispatcher.InvokeAsync(delegate
			{
				SetEnabled(dealBtn, activeRoundId == null);
			});
		}
	}

	private async Task ActionAsync(string action)
	{
		// No request is sent while another is in flight or before a deal has produced a round id.
		if (busy || activeRoundId == null)
		{
			return;
		}
		busy = true;
		try
		{
			JsonNode jsonNode = await Api.PostAsync("/api/blackjack", new
			{
				action = action,
				roundId = activeRoundId
			});
			JsonNode err;
			string state;
			if ((err = jsonNode?["error"]) != null)
			{
				base.Dispatcher.InvokeAsync(() => statusLbl.Text = err.GetValue<string>());
				return;
			}
			if (action == "double")
			{
				// Applied only after a response without an error, e.g. a stake of 50 becomes 100
				// and a loss is later shown as -100.
				roundBet *= 2;
			}
			ApplyState(jsonNode);
			state = jsonNode?["state"]?.GetValue<string>();
			// States that end the round after a player action; any other state keeps the action
			// buttons enabled.
			bool roundOver = state == "player_bust" || state == "dealer_bust" || state == "complete" || state == "push";
			SetGameButtons(!roundOver);
			if (roundOver)
			{
				FinishRound(jsonNode);
			}
		}
		catch (Exception ex)
		{
			base.Dispatcher.InvokeAsync(() => statusLbl.Text = "Błąd: " + ex.Message);
		}
		finally
		{
			busy = false;
		}
	}

	/// <summary>
	/// Renders each hand as its cards joined by spaces followed by its value in brackets, e.g. K of
	/// hearts and 7 of spades with value 17 gives "K♥ 7♠  [17]". A missing hand shows a dash and a
	/// missing value shows 0.
	/// </summary>
	private void ApplyState(JsonNode? node)
	{
		if (node != null)
		{
			JsonArray playerHand = node["playerHand"]?.AsArray();
			JsonArray dealerHand = node["dealerHand"]?.AsArray();
			int pv = node["playerValue"]?.GetValue<int>() ?? 0;
			int dv = node["dealerValue"]?.GetValue<int>() ?? 0;
			string playerCards = ((playerHand != null) ? string.Join(" ", playerHand.Select((JsonNode c) => CardStr(c))) : "—");
			string dealerCards = ((dealerHand != null) ? string.Join(" ", dealerHand.Select((JsonNode c) => CardStr(c))) : "—");
			base.Dispatcher.InvokeAsync(delegate
			{
				playerHandLbl.Text = $"{playerCards}  [{pv}]";
				dealerHandLbl.Text = $"{dealerCards}  [{dv}]";
			});
		}
	}

	/// <summary>
	/// Reads the outcome, takes newBalance (keeping the old balance if absent), closes the round
	/// and picks a message by state; unlisted states fall back to the won flag.
	/// </summary>
	private void FinishRound(JsonNode? node)
	{
		string state = node?["state"]?.GetValue<string>();
		bool won = node?["won"]?.GetValue<bool>() ?? false;
		int winAmt = node?["winAmount"]?.GetValue<int>() ?? 0;
		balance = node?["newBalance"]?.GetValue<int>() ?? balance;
		activeRoundId = null;
		string msg = state switch
		{
			"player_blackjack" => $"🏆 BLACKJACK! +{winAmt} TC", 
			"player_bust" => "💥 Przekroczono 21 — PRZEGRANA", 
			"dealer_bust" => $"🏆 Krupier przekroczył 21 — WYGRANA +{winAmt} TC", 
			"push" => "🤝 Remis — zwrot zakładu", 
			_ => won ? $"🏆 WYGRANA +{winAmt} TC" : "❌ PRZEGRANA", 
		};
		base.Dispatcher.InvokeAsync(delegate
		{
			statusLbl.Text = msg;
			// Green for a win, muted for a push, red for every other outcome.
			statusLbl.Foreground = (won ? CasinoHub.BrGreen : state == "push" ? CasinoHub.BrMuted : CasinoHub.BrRed);
			balanceLbl.Text = $"{balance:N0} TC";
			SetEnabled(dealBtn, on: true);
			// Newest entry goes first, with +winAmt for a win, ±0 for a push and -roundBet
			// otherwise; the list is then trimmed to the 15 newest entries.
			historyPanel.Children.Insert(0, HistoryItem(state ?? "?", won ? $"+{winAmt}" : state == "push" ? "±0" : $"-{roundBet}", won || state == "push"));
			while (historyPanel.Children.Count > 15)
			{
				historyPanel.Children.RemoveAt(historyPanel.Children.Count - 1);
			}
		});
	}

	private void SetGameButtons(bool enabled)
	{
		base.Dispatcher.InvokeAsync(delegate
		{
			SetEnabled(hitBtn, enabled);
			SetEnabled(standBtn, enabled);
			SetEnabled(doubleBtn, enabled);
		});
	}

	/// <summary>
	/// Builds a card's text from its value and suit symbol; a null card shows "?", and missing
	/// fields become empty strings.
	/// </summary>
	private static string CardStr(JsonNode? c)
	{
		if (c == null)
		{
			return "?";
		}
		string value = c["value"]?.GetValue<string>() ?? "";
		string s = c["suit"]?.GetValue<string>() ?? "";
		return value + SuitStr(s);
	}

	private static string SuitStr(string s)
	{
		// Unknown suit names are shown unchanged rather than as a symbol.
		return s switch
		{
			"hearts" => "♥", 
			"diamonds" => "♦", 
			"clubs" => "♣", 
			"spades" => "♠", 
			_ => s, 
		};
	}
}
