	/*
	 * Holds the dark colour palette and the small bindable models behind MainWindow's search and
	 * supplier-session UI. The nested classes implement INotifyPropertyChanged so that bindings
	 * refresh when visibility, inclusion, sign-in progress or logo change. SupplierShortcut's
	 * Progress can only be changed through SetProgress, which then raises change events for the
	 * properties derived from it. SearchSupplierChoice reports inclusion toggles to a callback
	 * supplied by its creator. The records pair a domain object with its display label.
	 */
	using System.ComponentModel;
	using System.Net.Http;
	using System.Net.Security;
	using System.Runtime.CompilerServices;
	using System.Text.Json;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media.Animation;
	using System.Windows.Media.Imaging;
	using System.Windows.Shapes;
	using System.Windows.Threading;
	using Microsoft.Web.WebView2.Core;
	using Microsoft.Win32;
	namespace TedarikciPlus;
	public partial class MainWindow
	{
		/// <summary>
		/// Each pair maps a resource key to a hex colour. All keys are distinct, though some keys
		/// share a colour: WindowAccent and Blue are both #8AB8FF.
		/// </summary>
		static readonly (string Key, string Value)[] DarkPalette =
		[
			("Ink", "#F3F3F3"), ("Muted", "#B6B6B6"), ("Line", "#353535"),
			("WindowEdge", "#71839D"), ("WindowInactiveEdge", "#414B5C"),
			("WindowCaption", "#1D222B"), ("WindowAccent", "#8AB8FF"),
			("Blue", "#8AB8FF"), ("PrimaryFill", "#0955DC"),
			("Canvas", "#000000"), ("Surface", "#111111"), ("Field", "#171717"),
			("FieldLine", "#484848"), ("HeaderSurface", "#1B1B1B"),
			("HoverRow", "#1E1E1E"), ("SelectedRow", "#29313C"),
			("AccentSurface", "#172235"), ("BestSurface", "#12231A"),
			("BestLine", "#64CE92"), ("SuccessInk", "#84E0A8"),
			("UnavailableSurface", "#381D1D"), ("ErrorInk", "#FF9C9C"),
			("NavigationLine", "#343434"), ("NavigationText", "#D7D7D7"),
			("BrandSurface", "#000000"), ("NavDivider", "#262626"),
			("NavSurface", "#000000"), ("HeroSurface", "#000000"),
			("ScrollTrackBrush", "#242A33"), ("ScrollThumbBrush", "#617086"),
			("ScrollActiveBrush", "#8AB8FF")
		];
		/// <summary>
		/// Names of the online search engines, kept in this order.
		/// </summary>
		static readonly string[] OnlineSearchEngines = ["Google", "Yandex", "Bing"];
		/// <summary>
		/// Setting Visibility raises PropertyChanged every time, even when the value is the same.
		/// </summary>
		sealed class SearchBrandChoice(string key, string label) : INotifyPropertyChanged
		{
			Visibility visibility;
			public string Key { get; } = key;
			public string Label { get; } = label;
			public Visibility Visibility
			{
				get => visibility;
				set { visibility = value; PropertyChanged?.Invoke(this, new(nameof(Visibility))); }
			}
			public event PropertyChangedEventHandler? PropertyChanged;
		}
		/// <summary>
		/// The initial inclusion state comes from the constructor and does not call onChanged.
		/// </summary>
		sealed class SearchSupplierChoice(string key, string label, bool included, Action<string, bool> onChanged) :
			INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler? PropertyChanged;
			Visibility visibility;
			bool isIncluded = included;
			public Visibility Visibility
			{
				get => visibility;
				set { visibility = value; PropertyChanged?.Invoke(this, new(nameof(Visibility))); }
			}
			internal string Key { get; } = key;
			public string Label { get; } = label;
			public bool Included
			{
				get => isIncluded;
				set
				{
					// Returning early means setting the same value raises no event and does not
					// call the callback, so onChanged fires once per real toggle.
					if (isIncluded == value) return;
					isIncluded = value;
					PropertyChanged?.Invoke(this, new(nameof(Included)));
					onChanged(Key, value);
				}
			}
		}
		sealed record SupplierRequestRow(SupplierSupportRequest Request, string Label);
		/// <summary>One session card owns its status, notification, and logo independently of the other suppliers.</summary>
		internal sealed class SupplierShortcut : INotifyPropertyChanged
		{
			bool notificationOpen, isReady;
			BitmapSource? logo;
			public SupplierShortcut(SupplierAccount account, string label)
			{
				Account = account; Label = label;
				// CanOpen is computed once, at construction, from whether the portal URL parses.
				CanOpen = SupplierAccount.TryPortalUri(account.PortalUrl, out _);
				Progress = new(SupplierSignInPhase.Idle, "Oturum kapalı");
				// The initials are the first letters of up to two space-separated words of
				// Supplier, upper-cased with Turkish rules, so "demir inşaat yapı" gives "Dİ". An
				// empty name gives "".
				Initials = string.Concat(account.Supplier.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
					.Select(word => word[0])).ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
			}
			internal SupplierAccount Account { get; }
			public string Label { get; }
			public bool CanOpen { get; }
			/// <summary>
			/// While IsReady is true, the fixed open-session text replaces the progress message.
			/// </summary>
			public string StatusLabel => Label + " · " + (IsReady ? "Oturum açık" : Progress.Message);
			internal SupplierSignInProgress Progress { get; private set; }
			public bool NeedsAttention => Progress.NeedsAttention;
			public bool IsSigningIn => Progress.Phase == SupplierSignInPhase.SigningIn;
			public string NoticeTitle => Label + " · " + Progress.Title;
			public string NoticeMessage => Progress.Message;
			internal bool NotificationDismissed { get; set; }
			public bool NotificationOpen
			{
				get => notificationOpen;
				set { if (notificationOpen == value) return; notificationOpen = value; Changed(nameof(NotificationOpen)); }
			}
			internal void SetProgress(SupplierSignInProgress progress)
			{
				// A progress value equal to the current one by == is ignored, so no events fire.
				if (Progress == progress) return;
				// Clearing NotificationDismissed lets each new state show its notice again.
				// Setting IsReady raises its own events.
				Progress = progress; IsReady = progress.Phase == SupplierSignInPhase.Ready; NotificationDismissed = false;
				// A state that needs no attention closes any open notice.
				if (!progress.NeedsAttention) NotificationOpen = false;
				foreach (var property in new[]
				{
					nameof(NeedsAttention), nameof(IsSigningIn), nameof(NoticeTitle), nameof(NoticeMessage), nameof(StatusLabel)
				}) Changed(property);
			}
			void Changed(string property) => PropertyChanged?.Invoke(this, new(property));
			public string Initials { get; }
			/// <summary>
			/// StatusLabel also raises a change event because its text depends on IsReady.
			/// </summary>
			public bool IsReady { get => isReady; set { if (isReady == value) return; isReady = value; PropertyChanged?.Invoke(this, new(nameof(IsReady))); PropertyChanged?.Invoke(this, new(nameof(StatusLabel))); } }
			/// <summary>
			/// Logo raises PropertyChanged on every set.
			/// </summary>
			public BitmapSource? Logo { get => logo; set { logo = value; PropertyChanged?.Invoke(this, new(nameof(Logo))); } }
			public event PropertyChangedEventHandler? PropertyChanged;
		}
		private sealed record ApprovalItem(SharedProductApproval Approval, string Label);
		private sealed record RejectedItem(StockSuggestionKey Key, string Label);
		private sealed record SearchTrainingAction
			(SupplierAccount Account, PortalTrainingStep Step, string Label);
		/// <summary>
		/// The percent is written into the button text, so 42 shows "İndiriliyor · %42".
		/// </summary>
		void ShowUpdateDownloadProgress(int percent) => InstallUpdateButton.Content = $"İndiriliyor · %{percent}";
	}
