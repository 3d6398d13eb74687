/*
 * Drives a WPF window that checks network reachability on load and dials a VPN if the file server
 * does not answer a ping. It then loads network settings and fills a nested view model, set as
 * DataContext, with drives and printer groups. A sliding notification bar is run by
 * BeginNotification, SetNotification and EndNotification, which share the _inNotificationBatch
 * flag, so SetNotification must come between the other two. Slow connects, disconnects and
 * authentication run on Task.Run while CycleNotificationsUntil rotates progress messages until
 * they finish. Editing the credentials restarts a 3-second timer that offers to remember them or
 * re-saves changed ones, and enables the drive and printer buttons only after loading has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Reflection;

namespace EvdeVo
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Bound view model: its setters raise change events for the computed properties that
		/// depend on them. For example, setting PrinterAccessible raises PrinterStatus and
		/// PrinterStatusImage, not its own name.
		/// </summary>
		private class EvdeVoViewModel : INotifyPropertyChanged
		{
			/// <summary>
			/// Typed as Object so the bar can show either a plain string or a UI element, such as
			/// the update panel built on load.
			/// </summary>
			private Object _notification;
			private Boolean _printerAccessible;
			private Boolean _drivesConnected;
			/// <summary>
			/// Maps a group name to its printers; Printers exposes the entry for
			/// _selectedPrinterGroup.
			/// </summary>
			private Dictionary<String, ObservableCollection<NetworkPrinter>> _printerGroups;
			private String _selectedPrinterGroup;

			public String VersionInfo
			{
				get
				{
					// Reads the file version of the running assembly from disk on every get.
					FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
					return "Version: " + fileVersionInfo.FileVersion;
				}
			}

			public Object Notification
			{
				get { return _notification; }
				set { _notification = value; NotifyPropertyChange("Notification"); }
			}

			/// <summary>
			/// Caption for the single drive button, which MapDrives uses to connect or disconnect
			/// all drives at once.
			/// </summary>
			public String MapDrivesText
			{
				get
				{
					if (!DrivesConnected)
						return "Connect";
					return "Disconnect";
				}
			}

			public Boolean PrinterAccessible
			{
				get { return _printerAccessible; }
				set
				{
					_printerAccessible = value;
					// Only the dependent names are raised, so a binding to PrinterAccessible
					// itself would not refresh.
					NotifyPropertyChange("PrinterStatus");
					NotifyPropertyChange("PrinterStatusImage");
				}
			}

			public String PrinterStatus
			{
				get
				{
					if (!PrinterAccessible)
						return "Not ready";
					return "Ready";
				}
			}

			public String PrinterStatusImage
			{
				get
				{
					if (!PrinterAccessible)
						return "Resources/disconnect.png";
					return "Resources/connect.png";
				}
			}

			internal Boolean DrivesConnected
			{
				get { return _drivesConnected; }
				set
				{
					_drivesConnected = value;
					// Only MapDrivesText is raised, since the caption is derived from this flag.
					NotifyPropertyChange("MapDrivesText");
				}
			}

			public ObservableCollection<NetworkDrive> Drives { get; set; }

			public Dictionary<String, ObservableCollection<NetworkPrinter>> PrinterGroups
			{
				get { return _printerGroups; }
				set
				{
					_printerGroups = value;
					// Replacing the groups resets the selection to the first key the dictionary
					// enumerates, or to an empty string when it is empty. This keeps Printers from
					// looking up a null key.
					SelectedPrinterGroup = _printerGroups.Keys.FirstOrDefault() ?? String.Empty;
					NotifyPropertyChange("PrinterGroups");
				}
			}

			public String SelectedPrinterGroup
			{
				get { return _selectedPrinterGroup; }
				set
				{
					// Raises Printers because the shown list depends on the selection;
					// SelectedPrinterGroup itself is not raised.
					_selectedPrinterGroup = value;
					NotifyPropertyChange("Printers");
				}
			}

			public ObservableCollection<NetworkPrinter> Printers
			{
				get
				{
					// If the name is not a key, a new empty collection is returned on each get.
					// This covers the constructor's name before groups load, or a PrinterDefault
					// value with no matching group.
					if (_printerGroups.ContainsKey(SelectedPrinterGroup))
						return _printerGroups[SelectedPrinterGroup];
					return new ObservableCollection<NetworkPrinter>();
				}
			}

			internal NetworkPrinter SelectedPrinter { get; set; }

			public EvdeVoViewModel()
			{
				Drives = new ObservableCollection<NetworkDrive>();

				_printerGroups = new Dictionary<String, ObservableCollection<NetworkPrinter>>();
				// This initial name only lasts until PrinterGroups is assigned, which overwrites
				// it.
				_selectedPrinterGroup = "Northgate";
			}

			public event PropertyChangedEventHandler PropertyChanged;

			private void NotifyPropertyChange(String pstrProperty)
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs(pstrProperty));
			}
		}

		private EvdeVoViewModel _model;
		private SecureSettingsFile _settings;

		/// <summary>
		/// Null means the remember-password prompt has never been answered; true or false comes
		/// from saved settings or the Yes/No buttons.
		/// </summary>
		private Boolean? _rememberPassword = null;
		/// <summary>
		/// Cleared by "Not now", which keeps the prompt hidden for the rest of the session.
		/// </summary>
		private Boolean _showPasswordReminder = true;

		private IPAddress _ipInfo;
		private System.Timers.Timer _passwordReminderTimer;
		/// <summary>
		/// True between BeginNotification and EndNotification. While it is set, further
		/// BeginNotification calls are ignored; while it is false, SetNotification throws.
		/// </summary>
		private Boolean _inNotificationBatch = false;
		/// <summary>
		/// Set only at the end of a fully successful load; it gates button enabling and the status
		/// click handlers.
		/// </summary>
		private Boolean _initialized = false;
		private String _printServer;

		internal static MainWindow WindowHandle;

		/// <summary>
		/// Shared so that EndNotification can add its slide-out animation to the storyboard that
		/// BeginNotification created.
		/// </summary>
		private Storyboard _notificationStoryBoard;

		public MainWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Each early return below leaves _initialized false, so the credential handlers never
		/// enable the action buttons.
		/// </summary>
		private async void OnWindowLoaded(Object pSender, RoutedEventArgs pE)
		{
			MainWindow.WindowHandle = this;
			_model = new EvdeVoViewModel();
			this.DataContext = _model;
			_settings = new SecureSettingsFile();
			// Local settings load first because the saved credentials are needed for the VPN dial
			// below.
			_settings.LoadLocal();

			// The timer acts as a debounce: every credential edit restarts it, so
			// ShowPasswordReminder runs 3 s after the last keystroke. Elapsed fires off the UI
			// thread.
			_passwordReminderTimer = new System.Timers.Timer(3000);
			_passwordReminderTimer.Elapsed += new System.Timers.ElapsedEventHandler(ShowPasswordReminder);

			// Any stored answer hides the prompt, but the fields are filled only when the stored
			// answer is true.
			if (_settings.GetSetting("__PASSWORD", "__REMEMBERPASSWORD") != null)
			{
				_rememberPassword = Boolean.Parse(_settings.GetSetting("__PASSWORD", "__REMEMBERPASSWORD"));
				PasswordReminder.Visibility = Visibility.Hidden;
				if (_rememberPassword.Value)
				{
					Username.Text = _settings.GetSetting("__PASSWORD", "__USERNAME");
					Password.Password = _settings.GetSetting("__PASSWORD", "__PASSWORD");
				}
			}

			// Opens the bar empty so that CycleNotificationsUntil may call SetNotification.
			BeginNotification("");
			// The ping task starts before this call, and the dots change every 500 ms until it
			// completes.
			await CycleNotificationsUntil(500, Reachable("ticker2.campus.example"), "Testing connection to network.", "Testing connection to network..", "Testing connection to network...");

			// If the file server does not answer, the VPN is dialled with the entered credentials.
			// SetNotification is passed so dial progress shows in the open bar.
			if (!await Reachable("fs2.campus.example"))
				await VpnManager.Dial(await VpnManager.FindOrCreate("vpn.campus.example"), Username.Text, Password.Password, SetNotification);

			// A second ping decides success after any VPN dial.
			if (await Reachable("fs2.campus.example"))
			{
				SetNotification("Connection established!");
				EnableControl();
				EndNotification(TimeSpan.FromSeconds(3));
				_settings.LoadNetwork();
				// EndNotification above has already cleared the batch flag, so this message opens
				// a new bar. That bar stays up while every control, including the credential
				// fields, is disabled.
				if (!_settings.NetworkSettingsExist)
				{
					BeginNotification("Unable to read settings.  Please contact your administrator.");
					DisableControl(false);
					return;
				}
				// First IPv4 address of the host. SubnetContainsIp matches against it, and
				// OnConnectClick later checks that it has not changed.
				_ipInfo = GetLocalIp();

				FileVersionInfo newVersionInfo = FileVersionInfo.GetVersionInfo(_settings.UpdateLocation);
				FileVersionInfo currentVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
				// Any difference in the version string, not only a newer one, offers the update
				// and stops the rest of loading.
				if (newVersionInfo.FileVersion != currentVersionInfo.FileVersion)
				{
					Button updateButton = new Button { Content = "Update" };
					updateButton.Click += new RoutedEventHandler(OnUpdateClick);

					Label label = new Label { Content = "Update found!" };
					StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
					panel.Children.Add(label);
					panel.Children.Add(updateButton);
					BeginNotification(panel);
					DisableControl(false);
					return;
				}

				foreach (KeyValuePair<String, String> entry in _settings.GetGroup("Drives"))
				{
					_model.Drives.Add(new NetworkDrive(entry.Key, entry.Value));
				}

				// Each matching subnet overwrites _printServer, so the last match in enumeration
				// order wins. With no match, the default server is used.
				foreach (KeyValuePair<String, String> entry in _settings.GetGroup("AlternatePrintServers"))
				{
					if (SubnetContainsIp(entry.Key))
						_printServer = entry.Value;
				}

				if (_printServer == null)
					_printServer = _settings.GetSetting("DefaultPrintServer", "default");

				Dictionary<String, ObservableCollection<NetworkPrinter>> printerGroups = new Dictionary<String, ObservableCollection<NetworkPrinter>>();
				Dictionary<String, String> printerDescriptions = _settings.GetGroup("PrinterDescriptions");
				// Each group value is a comma-separated list of share names, trimmed: "A, B"
				// yields shares "A" and "B". A description comes from the exactly matching
				// PrinterDescriptions key, or stays null.
				foreach (KeyValuePair<String, String> printerGroup in _settings.GetGroup("PrinterGroups"))
				{
					printerGroups.Add(printerGroup.Key, new ObservableCollection<NetworkPrinter>());
					foreach (String printerEntry in printerGroup.Value.Split(new Char[] { ',' }))
					{
						String share = printerEntry.Trim();
						String description = null;
						foreach (KeyValuePair<String, String> printerDescription in printerDescriptions)
						{
							if (printerDescription.Key == share)
							{
								description = printerDescription.Value;
								break;
							}
						}

						printerGroups[printerGroup.Key].Add(new NetworkPrinter(_printServer, share, description));
					}
				}
				// Assigning the property selects the first group and refreshes the bindings; the
				// PrinterDefault loop below may then change the selection.
				_model.PrinterGroups = printerGroups;

				_model.PrinterAccessible = await NetworkPrinter.CanPrintAsync(_printServer);

				// As with the print server, the last matching subnet wins, and a group name
				// missing from PrinterGroups leaves Printers empty.
				foreach (KeyValuePair<String, String> entry in _settings.GetGroup("PrinterDefault"))
				{
					if (SubnetContainsIp(entry.Key))
						_model.SelectedPrinterGroup = entry.Value;
				}

				// EnableControl turned these on, but they stay off until both credentials are
				// present; the change handlers re-enable them.
				if (String.IsNullOrEmpty(Username.Text) && String.IsNullOrEmpty(Password.Password))
				{
					MapDrivesButton.IsEnabled = false;
					PrinterConnect.IsEnabled = false;
				}

				_initialized = true;
			}
			else
				SetNotification("Unable to connect to the file server.  Please contact your administrator.");
		}

		/// <summary>
		/// Enabling needs both fields and _initialized; the printer button also needs a selected
		/// printer.
		/// </summary>
		private void OnPasswordChanged(Object sender, RoutedEventArgs e)
		{
			_passwordReminderTimer.Stop();
			_passwordReminderTimer.Start();

			if (Password.Password.Length > 0 && !String.IsNullOrEmpty(Username.Text) && _initialized)
			{
				MapDrivesButton.IsEnabled = true;
				if (_model.SelectedPrinter != null)
					PrinterConnect.IsEnabled = true;
			}
			else
			{
				MapDrivesButton.IsEnabled = false;
				PrinterConnect.IsEnabled = false;
			}

			if (Password.Password.Length == 0)
				PasswordWatermark.Visibility = Visibility.Visible;
			else
				PasswordWatermark.Visibility = Visibility.Hidden;
		}

		private void OnPasswordFocus(Object sender, RoutedEventArgs e)
		{
			PasswordWatermark.Visibility = Visibility.Hidden;
		}

		private void OnPasswordUnfocus(Object sender, RoutedEventArgs e)
		{
			if (Password.Password.Length == 0)
				PasswordWatermark.Visibility = Visibility.Visible;
			else
				PasswordWatermark.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Slides NotificationArea's Y translation from 0 to 24 over 0.25 s. If a batch is already
		/// open, nothing happens and the message is not replaced either.
		/// </summary>
		private void BeginNotification(Object pMessage)
		{
			if (_inNotificationBatch)
				return;

			_inNotificationBatch = true;
			_model.Notification = pMessage;
			Duration animationDuration = new Duration(TimeSpan.FromSeconds(0.25));
			_notificationStoryBoard = new Storyboard();
			DoubleAnimation animation = new DoubleAnimation();
			animation.To = 24;
			animation.From = 0;
			animation.Duration = animationDuration;
			Storyboard.SetTarget(animation, NotificationArea);
			Storyboard.SetTargetProperty(animation, new PropertyPath("RenderTransform.(TranslateTransform.Y)"));
			_notificationStoryBoard.Children.Add(animation);
			_notificationStoryBoard.Begin();
		}

		internal void SetNotification(Object pMessage)
		{
			if (!_inNotificationBatch)
				throw new Exception("BeginNotification must be called before SetNotification");

			_model.Notification = pMessage;
		}

		/// <summary>
		/// A background loop shows pMessage[index] every pCycleTime ms and wraps around, so three
		/// messages go 0,1,2,0. An empty array throws inside the loop, and the error surfaces at
		/// await cycle.
		/// </summary>
		internal async Task<T> CycleNotificationsUntil<T>(Int32 pCycleTime, Task<T> pTask, params Object[] pMessage)
		{
			Boolean inNotificationCycle = true;

			Task cycle = Task.Run(
				delegate
				{
					Int32 index = 0;

					while (inNotificationCycle)
					{
						SetNotification(pMessage[index]);
						Thread.Sleep(pCycleTime);
						index = (index >= pMessage.Length - 1) ? 0 : index + 1;
					}
				}
				);

			// pTask was started by the caller; this only waits for it.
			T result = await pTask;
			inNotificationCycle = false;
			// Waiting for the loop to exit means no late cycle message can overwrite the caller's
			// next SetNotification; this can add up to one cycle of delay.
			await cycle;

			return result;
		}

		/// <summary>
		/// Same cycling as the generic overload, for tasks without a result.
		/// </summary>
		internal async Task CycleNotificationsUntil(Int32 pCycleTime, Task pTask, params Object[] pMessage)
		{
			Boolean inNotificationCycle = true;

			Task cycle = Task.Run(
				delegate
				{
					Int32 index = 0;

					while (inNotificationCycle)
					{
						SetNotification(pMessage[index]);
						Thread.Sleep(pCycleTime);
						index = (index >= pMessage.Length - 1) ? 0 : index + 1;
					}
				}
				);

			await pTask;
			inNotificationCycle = false;
			await cycle;
		}

		/// <summary>
		/// Adds a 24-to-0 slide-out that starts after pDuration and restarts the storyboard, which
		/// replays the slide-in as well. The flag clears at once, so a new BeginNotification may
		/// start before the slide-out plays.
		/// </summary>
		private void EndNotification(TimeSpan pDuration)
		{
			if (!_inNotificationBatch)
				return;

			Duration animationDuration = new Duration(TimeSpan.FromSeconds(0.25));
			DoubleAnimation animation = new DoubleAnimation();
			animation.To = 0;
			animation.From = 24;
			animation.BeginTime = pDuration;
			animation.Duration = animationDuration;
			Storyboard.SetTarget(animation, NotificationArea);
			Storyboard.SetTargetProperty(animation, new PropertyPath("RenderTransform.(TranslateTransform.Y)"));
			_notificationStoryBoard.Children.Add(animation);
			_notificationStoryBoard.Begin();

			_inNotificationBatch = false;
		}

		private void OnUsernameChanged(Object sender, TextChangedEventArgs e)
		{
			_passwordReminderTimer.Stop();
			_passwordReminderTimer.Start();

			if (!String.IsNullOrEmpty(Password.Password) && !String.IsNullOrEmpty(Username.Text) && _initialized)
			{
				MapDrivesButton.IsEnabled = true;
				if (_model.SelectedPrinter != null)
					PrinterConnect.IsEnabled = true;
			}
			else
			{
				MapDrivesButton.IsEnabled = false;
				PrinterConnect.IsEnabled = false;
			}
		}

		/// <summary>
		/// Marshals to the UI thread because the timer fires on a worker thread. With no stored
		/// answer, the prompt appears once both fields are filled. When remembering, the
		/// credentials are re-saved only if either differs from the stored value.
		/// </summary>
		private void ShowPasswordReminder(Object sender, EventArgs e)
		{
			_passwordReminderTimer.Stop();
			PasswordReminder.Dispatcher.Invoke(
				new Action(
					delegate
					{
						if (!_rememberPassword.HasValue)
						{
							if (!String.IsNullOrEmpty(Username.Text) && !String.IsNullOrEmpty(Password.Password))
							{
								TogglePasswordReminder(true);
							}
						}
						else if (_rememberPassword.Value)
						{
							if (Username.Text != _settings.GetSetting("__PASSWORD", "__USERNAME") || Password.Password != _settings.GetSetting("__PASSWORD", "__PASSWORD"))
							{
								_settings.WriteSetting("__PASSWORD", "__USERNAME", Username.Text);
								_settings.WriteSetting("__PASSWORD", "__PASSWORD", Password.Password);
								BeginNotification("Login information updated!");
								EndNotification(TimeSpan.FromSeconds(3));
							}
						}
					}
					)
				);
		}

		/// <summary>
		/// Slides PasswordReminder between 0 and 24 over 0.3 s, and does nothing once "Not now" has
		/// been chosen.
		/// </summary>
		private void TogglePasswordReminder(Boolean pShow)
		{
			if (!_showPasswordReminder)
				return;

			Storyboard s = new Storyboard();
			DoubleAnimation animation = new DoubleAnimation();
			if (pShow)
			{
				animation.To = 24;
				animation.From = 0;
			}
			else
			{
				animation.To = 0;
				animation.From = 24;
			}
			animation.Duration = new Duration(TimeSpan.FromSeconds(0.3));
			Storyboard.SetTarget(animation, PasswordReminder);
			Storyboard.SetTargetProperty(animation, new PropertyPath("RenderTransform.(TranslateTransform.Y)"));
			s.Children.Add(animation);
			s.Begin();
		}

		private void OnRememberYesClick(Object sender, RoutedEventArgs e)
		{
			_rememberPassword = true;
			_settings.WriteSetting("__PASSWORD", "__REMEMBERPASSWORD", "True");
			_settings.WriteSetting("__PASSWORD", "__USERNAME", Username.Text);
			_settings.WriteSetting("__PASSWORD", "__PASSWORD", Password.Password);
			TogglePasswordReminder(false);
			BeginNotification("Login information saved!");
			EndNotification(TimeSpan.FromSeconds(3));
		}

		private void OnRememberNoClick(Object sender, RoutedEventArgs e)
		{
			_rememberPassword = false;
			_settings.WriteSetting("__PASSWORD", "__REMEMBERPASSWORD", "False");
			TogglePasswordReminder(false);
			BeginNotification("We won't ask to remember your password next time.");
			EndNotification(TimeSpan.FromSeconds(3));
		}

		private void OnRememberNotNowClick(Object sender, RoutedEventArgs e)
		{
			// The prompt is hidden before the flag is cleared, since TogglePasswordReminder
			// returns early once the flag is false.
			TogglePasswordReminder(false);
			_showPasswordReminder = false;
		}

		/// <summary>
		/// Pings with a 1000 ms timeout on a worker thread, and a PingException counts as
		/// unreachable. A second ping is sent only after a TimedOut or TimeExceeded status.
		/// </summary>
		private async Task<Boolean> Reachable(String pHostOrAddress)
		{
			Ping p = new Ping();           
			IPStatus s = IPStatus.Unknown;

			await Task.Run(
				delegate
				{
					try
					{
						s = p.Send(pHostOrAddress, 1000).Status;
					}
					catch (PingException)
					{
						s = IPStatus.Unknown;
					}
				}
				);

			if (s == IPStatus.TimedOut || s == IPStatus.TimeExceeded)
			{
				return await Task.Run(
					delegate
					{
						return p.Send(pHostOrAddress, 1000).Status == IPStatus.Success;
					}
				);
			}

			return s == IPStatus.Success;
		}

		private IPAddress GetLocalIp()
		{
			IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
			foreach (IPAddress ip in host.AddressList)
			{
				if (ip.AddressFamily == AddressFamily.InterNetwork)
				{
					return ip;
				}
			}
			return null;
		}

		private Boolean SubnetContainsIp(String pSubnet)
		{
			String[] parts = pSubnet.Split(new Char[] { '.' });
			Byte[] addressBytes = _ipInfo.GetAddressBytes();
			Boolean contains = true;
			for (Int32 i = 0; i < addressBytes.Length; ++i)
			{
				if (parts.Length > i && parts[i] != "0" && parts[i] != addressBytes[i].ToString())
				{
					contains = false;
				}
			}

			return contains;
		}

		/// <summary>
		/// Passing false also locks the username and password fields.
		/// </summary>
		private void DisableControl(Boolean pKeepUNPW)
		{
			if (!pKeepUNPW)
			{
				Username.IsEnabled = false;
				Password.IsEnabled = false;
			}
			MapDrivesButton.IsEnabled = false;
			Persistant.IsEnabled = false;

			PrinterConnect.IsEnabled = false;
		}

		private void EnableControl()
		{
			Username.IsEnabled = true;
			Password.IsEnabled = true;
			MapDrivesButton.IsEnabled = true;
			Persistant.IsEnabled = true;

			PrinterConnect.IsEnabled = true;
		}

		/// <summary>
		/// Fills the placeholders in the embedded batch template with this executable's path and
		/// the update location, writes Update.bat beside the executable, and starts it.
		/// </summary>
		private void UpdateApplication()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();

			String fileContents = null;
			using (Stream stream = assembly.GetManifestResourceStream("EvdeVo.Resources.Update.bat"))
			using (StreamReader reader = new StreamReader(stream))
			{
				fileContents = reader.ReadToEnd();
				fileContents = fileContents.Replace(
					"@__executingLocation", 
					assembly.Location
					);
				fileContents = fileContents.Replace(
					"@__updateLocation", 
					_settings.UpdateLocation
					);
			}

			String batchLocation = Path.Combine(Path.GetDirectoryName(assembly.Location), "Update.bat");

			using (StreamWriter writer = new StreamWriter(batchLocation))
			{
				writer.Write(fileContents);
			}

			Process.Start(batchLocation);
		}

		/// <summary>
		/// Control values are read here on the UI thread, before Task.Run, because the worker
		/// cannot touch WPF controls. persistant.Value throws if the checkbox is indeterminate.
		/// </summary>
		internal async Task ConnectResource(NetworkResource pResource)
		{
			String username = Username.Text;
			String password = Password.Password;
			Boolean? persistant = Persistant.IsChecked;

			BeginNotification("Connecting to resource...");
			Task<Boolean> connectTask = Task.Run(
				delegate
				{
					if (pResource.GetType() == typeof(NetworkDrive))
					{
						((NetworkDrive)pResource).Persistant = persistant.Value;
					}

					return pResource.Connect(username, password);
				}
			);

			await CycleNotificationsUntil(500, connectTask, new Object[] { "Connecting to " + pResource.Name + ".", "Connecting to " + pResource.Name + "..", "Connecting to " + pResource.Name + "..." });

			if (await connectTask)
				SetNotification("Successfully connected to " + pResource.Name);
			else
				SetNotification(pResource.Error);
			EndNotification(TimeSpan.FromSeconds(3));
		}

		internal async Task DisconnectResource(NetworkResource pResource)
		{
			BeginNotification("Disconnecting from resource...");
			Task<Boolean> disconnectTask = Task.Run(() => pResource.Disconnect());
			await CycleNotificationsUntil(500, disconnectTask, new Object[] { "Disconnecting from " + pResource.Name + ".", "Disconnecting from " + pResource.Name + "..", "Disconnecting from " + pResource.Name + "..." });

			if (await disconnectTask)
				SetNotification("Successfully disconnected from " + pResource.Name);
			else
				SetNotification(pResource.Error);
			EndNotification(TimeSpan.FromSeconds(3));
		}

		/// <summary>
		/// Clears the Default flag on the printer currently flagged in the shown group;
		/// SingleOrDefault throws if more than one is flagged.
		/// </summary>
		internal async Task SetPrinterDefault(NetworkPrinter pPrinter)
		{
			BeginNotification("");

			//Remove old default printer
			NetworkPrinter oldDefault = _model.Printers.SingleOrDefault(pP => pP.Default);
			if (oldDefault != null)
				oldDefault.Default = false;

			Task<Boolean> printerTask = Task.Run(() => pPrinter.SetAsDefault());
			await CycleNotificationsUntil(500, printerTask, new Object[] { "Setting " + pPrinter.Name + " as default.", "Setting " + pPrinter.Name + " as default..", "Setting " + pPrinter.Name + " as default..." });

			if (await printerTask)
				SetNotification("Successfully set " + pPrinter.Name + " as default printer!");
			else
				SetNotification(pPrinter.Error);
			EndNotification(TimeSpan.FromSeconds(3));
		}

		private void OnWindowClosing(Object sender, CancelEventArgs e)
		{
			_settings.Dispose();
			VpnManager.Dispose();
		}

		/// <summary>
		/// Resources are handled one at a time so their notification batches do not overlap.
		/// Afterwards the button state comes from whether any drive is connected, and printer
		/// access is checked again.
		/// </summary>
		private async void MapDrives(Object sender, RoutedEventArgs e)
		{
			if (_model.DrivesConnected)
			{
				foreach (NetworkDrive drive in _model.Drives.Where(pD => pD.IsConnected))
				{
					await DisconnectResource(drive);
				}
			}
			else
			{
				foreach (NetworkDrive drive in _model.Drives.Where(pD => !pD.IsConnected))
				{
					await ConnectResource(drive);
				}
			}
			_model.DrivesConnected = _model.Drives.Any(pD => pD.IsConnected);

			_model.PrinterAccessible = await NetworkPrinter.CanPrintAsync(_printServer);
		}

		private async void OnConnectClick(Object sender, RoutedEventArgs e)
		{
			// A changed local IP means the subnet-based choice of print server may be stale, so
			// the window locks and asks for a restart.
			if (_ipInfo.ToString() != GetLocalIp().ToString())
			{
				BeginNotification("Information out of date.  Please restart.");
				DisableControl(false);
				return;
			}

			await ConnectResource(_model.SelectedPrinter);

			_model.PrinterAccessible = await NetworkPrinter.CanPrintAsync(_printServer);
		}

		private void OnMouseDownDriveNone(Object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				foreach (NetworkDrive drive in _model.Drives)
				{
					drive.Background = new SolidColorBrush(Colors.Transparent);
				}
			}
		}

		/// <summary>
		/// Each Border's Tag holds its resource. WPF reports a double click as ClickCount 1 and
		/// then 2, so the first click has already highlighted or selected the item.
		/// </summary>
		private async void OnMouseDown(Object sender, MouseButtonEventArgs e)
		{
			Border border = sender as Border;
			if (border != null)
			{
				if (e.ChangedButton == MouseButton.Left)
				{
					e.Handled = true;
					NetworkResource resource = (NetworkResource)border.Tag;
					if (resource.GetType() == typeof(NetworkDrive))
					{
						if (e.ClickCount == 1)
						{
							foreach (NetworkDrive drive in _model.Drives)
							{
								if (drive.Name == resource.Name)
									drive.Background = this.FindResource("LightJCOrange") as SolidColorBrush;
								else
									drive.Background = new SolidColorBrush(Colors.Transparent);
							}
						}
						else if (e.ClickCount == 2)
							Process.Start(border.Tag + "\\");
					}
					else
					{
						foreach (NetworkPrinter printer in _model.Printers)
						{
							if (printer.Name == resource.Name)
							{
								printer.Background = this.FindResource("LightJCOrange") as SolidColorBrush;
								_model.SelectedPrinter = printer;
								// Unlike the credential handlers, this does not check
								// _initialized.
								if (!String.IsNullOrEmpty(Username.Text) && !String.IsNullOrEmpty(Password.Password))
								{
									PrinterConnect.IsEnabled = true;
								}
							}
							else
								printer.Background = new SolidColorBrush(Colors.Transparent);
						}

						if (e.ClickCount == 2)
							await SetPrinterDefault((NetworkPrinter)resource);
					}
				}
			}
		}

		/// <summary>
		/// A click on empty space clears the printer selection, its highlight and the connect
		/// button.
		/// </summary>
		private void OnMouseDownPrinterNone(Object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				_model.SelectedPrinter = null;
				PrinterConnect.IsEnabled = false;
				foreach (NetworkPrinter printer in _model.Printers)
				{
					printer.Background = new SolidColorBrush(Colors.Transparent);
				}
			}
		}

		/// <summary>
		/// The hand cursor appears only when clicking the status would start authentication.
		/// </summary>
		private void OnStatusMouseEnter(Object sender, MouseEventArgs e)
		{
			if (_initialized && !_model.PrinterAccessible)
				Cursor = Cursors.Hand;
		}

		private void OnStatusMouseLeave(Object sender, MouseEventArgs e)
		{
			Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// An empty result from AuthenticateAsync means success; any other string is shown as the
		/// error.
		/// </summary>
		private async void OnStatusMouseDown(Object sender, MouseButtonEventArgs e)
		{
			if (!_initialized || _model.PrinterAccessible)
				return;

			if (String.IsNullOrEmpty(Username.Text) || String.IsNullOrEmpty(Password.Password))
			{
				BeginNotification("Please enter username and password");
				EndNotification(TimeSpan.FromSeconds(2));
				return;
			}

			BeginNotification("");
			String error = await CycleNotificationsUntil(500, NetworkPrinter.AuthenticateAsync(_printServer, Username.Text, Password.Password), "Authenticating to the print server.", "Authenticating to the print server..", "Authenticating to the print server...");

			_model.PrinterAccessible = String.IsNullOrEmpty(error);
			SetNotification(_model.PrinterAccessible ? "Authentication successful" : error);
			EndNotification(TimeSpan.FromSeconds(3));
		}
	}
}
