/*
 * Bridges a gauge controller model to a WPF view by exposing display strings, flags and commands.
 * The constructor creates the Model, subscribes to its PropertyChanged and starts it; the handler
 * then reacts to three properties: State changes reset or fill the connection indicators, each new
 * StatusReport is unpacked by HandleStatusReport into pressures, error flags, relay states and
 * per-gauge states, and InitialIgSelection seeds PreSelectedIg. Each property setter goes through
 * SetProperty, which notifies only on a real change and can run a side effect first; the relay
 * override and Remote properties use that hook to send commands back to the model. Command
 * enablement is re-read whenever CommandManager.InvalidateRequerySuggested is called, which this
 * class does after connection changes, remote changes, emission changes and every status report.
 */
using Valberio.Equipment.NGC2D_1;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using static Valberio.Equipment.NGC2D_1.NGC2D;
using static WPF_Test.Model;

namespace WPF_Test
{
	public class ViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Backing field for the model; all readings and commands go through this one instance.
		/// </summary>
		Model _GaugeController;
		public Model GaugeController
		{
			get => _GaugeController;
			set => SetProperty(ref _GaugeController, value);
		}

		/// <summary>
		/// Wires up the model in a fixed order: the handler is attached before Run, so any property
		/// change the model raises once running reaches GaugeController_PropertyChanged. The first
		/// assignment raises PropertyChanged with no view yet subscribed.
		/// </summary>
		public ViewModel()
		{
			GaugeController = new();
			GaugeController.PropertyChanged += GaugeController_PropertyChanged;
			GaugeController.Run();
		}

		/// <summary>
		/// Dispatches on the changed model property name; names other than StatusReport, State and
		/// InitialIgSelection are ignored.
		/// </summary>
		void GaugeController_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(Model.StatusReport):
					HandleStatusReport();
					break;
				case nameof(Model.State):
					switch (GaugeController.State)
					{
						case Model.FsmState.Disconnected:
							ConnectionStatus = "Disconnected, searching for device...";
							// On loss of connection, readings are blanked and every indicator is
							// reset to "-". Error flags are forced true, relay states and gauge control
							// false, so nothing shows as healthy or usable until a new report arrives.
							IonGaugePressure = PiraniOnePressure = PiraniTwoPressure = ActiveGaugePressure = "";
							IonGaugeInDegasMessage = IonGaugeControllingBakeoutMessage = IonGaugeInEmissionMessage = IonGaugeConnectedMessage =
							BakeTemperature = IonGaugeErrorMessage = EmissionErrorMessage = FilamentLeadsErrorMessage =
							PiraniInterlockMessage = ExternalInterlockMessage = TemperatureErrorMessage =
							PiraniOneErrorMessage = PiraniTwoErrorMessage = "-";
							IsConnected = IonGaugeInDegas = IonGaugeControllingBakeout = IonGaugeInEmission = IonGaugeConnected =
							RelayA = RelayB = RelayC = RelayD = Ig1CanControl = Ig2CanControl = false;
							IonGaugeError = EmissionError = FilamentLeadsError = PiraniInterlock = ExternalInterlock =
							TemperatureError = PiraniOneError = PiraniTwoError = true;
							break;
						case Model.FsmState.Connected:
							// Builds the status line from the model's port and rate, e.g. port
							// "COM3" at 9600 gives "Connected on COM3 @ 9600 baud".
							ConnectionStatus = "Connected on " + GaugeController.PortName 
								+ " @ " + GaugeController.Baud.ToString() + " baud";
							IsConnected = true;
							// Seeds Remote from the current report's RemoteMode flag. This goes
							// through the Remote setter, so if the value differs it also runs that
							// setter's callback on the model.
							Remote = GaugeController.StatusReport.Status.HasFlag(States.RemoteMode);
							// Invoke runs the requery on the application's dispatcher thread
							// whatever thread raised the event, and waits for it, so command
							// buttons re-check CanExecute now that IsConnected and Remote may have
							// changed.
							Application.Current.Dispatcher.Invoke(delegate
							{
								CommandManager.InvalidateRequerySuggested();
							});
							break;
						default:
							break;
					}
					break;
				case nameof(Model.InitialIgSelection):
					// Copies the model's initial ion gauge choice into the user-selectable value;
					// the emission-on commands later copy PreSelectedIg into SelectedIg.
					PreSelectedIg = GaugeController.InitialIgSelection;
					break;
				default:
					break;

			}
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// Stores newValue only when it differs under the default equality comparer, then runs the
		/// optional side effect, then raises PropertyChanged for the calling property. Because func
		/// runs after the store, it sees the new value. Returns true only on a change; e.g. setting
		/// RelayAOverride to true while it is already true sends no relay command and no
		/// notification.
		/// </summary>
		protected bool SetProperty<T>(ref T field, T newValue, Action? func = null, [CallerMemberName] string? propertyName = null)
		{
			if (!EqualityComparer<T>.Default.Equals(field, newValue))
			{
				field = newValue;
				func?.Invoke();
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
				return true;
			}
			return false;
		}

		public string VersionInfo { get => "Version: " + Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString(); }
		int _PreSelectedIg;
		/// <summary>
		/// The ion gauge index the user picked for the next emission-on command, in the same 0/1
		/// form as SelectedIg.
		/// </summary>
		public int PreSelectedIg { get => _PreSelectedIg; set => SetProperty(ref _PreSelectedIg, value); }
		bool _Ig1CanControl;
		public bool Ig1CanControl { get => _Ig1CanControl; set => SetProperty(ref _Ig1CanControl, value); }
		bool _Ig2CanControl;
		public bool Ig2CanControl { get => _Ig2CanControl; set => SetProperty(ref _Ig2CanControl, value); }
		int _SelectedIg;
		/// <summary>
		/// Index of the ion gauge the controller reports as active: 0 for IG1, 1 for IG2, set from
		/// the Ig2Selected flag on each report.
		/// </summary>
		public int SelectedIg { get => _SelectedIg; set => SetProperty(ref _SelectedIg, value); }
		string _Ig1FilamentNumber;
		public string Ig1FilamentNumber { get => _Ig1FilamentNumber; set => SetProperty(ref _Ig1FilamentNumber, value); }
		string _Ig2FilamentNumber;
		public string Ig2FilamentNumber { get => _Ig2FilamentNumber; set => SetProperty(ref _Ig2FilamentNumber, value); }
		bool _IsConnected;
		public bool IsConnected { get => _IsConnected; set => SetProperty(ref _IsConnected, value); }
		string _ConnectionStatus;
		public string ConnectionStatus { get => _ConnectionStatus; set => SetProperty(ref _ConnectionStatus, value); }
		bool _RelayAOverride;
		/// <summary>
		/// The four override properties send SetRelay to the model only when the value actually
		/// changes; RelayA to RelayD below instead mirror what the controller reports.
		/// </summary>
		public bool RelayAOverride { get => _RelayAOverride; set => SetProperty(ref _RelayAOverride, value, () => GaugeController.SetRelay(Relays.A, value)); }
		bool _RelayBOverride;
		public bool RelayBOverride { get => _RelayBOverride; set => SetProperty(ref _RelayBOverride, value, () => GaugeController.SetRelay(Relays.B, value)); }
		bool _RelayCOverride;
		public bool RelayCOverride { get => _RelayCOverride; set => SetProperty(ref _RelayCOverride, value, () => GaugeController.SetRelay(Relays.C, value)); }
		bool _RelayDOverride;
		public bool RelayDOverride { get => _RelayDOverride; set => SetProperty(ref _RelayDOverride, value, () => GaugeController.SetRelay(Relays.D, value)); }
		bool _RelayA;
		public bool RelayA { get => _RelayA; set => SetProperty(ref _RelayA, value); }
		bool _RelayB;
		public bool RelayB { get => _RelayB; set => SetProperty(ref _RelayB, value); }
		bool _RelayC;
		public bool RelayC { get => _RelayC; set => SetProperty(ref _RelayC, value); }
		bool _RelayD;
		public bool RelayD { get => _RelayD; set => SetProperty(ref _RelayD, value); }
		bool _Remote ;
		/// <summary>
		/// Besides forwarding the new mode to the model, requery is forced because every command's
		/// CanExecute depends on Remote.
		/// </summary>
		public bool Remote { get => _Remote; set => SetProperty(ref _Remote, value, () => { GaugeController.Remote(value); CommandManager.InvalidateRequerySuggested(); }); }
		bool _BakeRunning;
		public bool BakeRunning { get => _BakeRunning; set => SetProperty(ref _BakeRunning, value); }
		string _BakeTemperature;
		public string BakeTemperature { get => _BakeTemperature; set => SetProperty(ref _BakeTemperature, value); }
		bool _EmissionError;
		public bool EmissionError { get => _EmissionError; set => SetProperty(ref _EmissionError, value); }
		/// <summary>
		/// Per-gauge display state derived at the end of HandleStatusReport; exactly one of
		/// Ig1State and Ig2State is Selected* and the other is Deselected.
		/// </summary>
		public enum IgState
		{
			Deselected,
			SelectedAndInEmission,
			SelectedAndError,
			SelectedAndOff
		}
		IgState _Ig1State;
		public IgState Ig1State { get => _Ig1State; set => SetProperty(ref _Ig1State, value); }
		IgState _Ig2State;
		public IgState Ig2State { get => _Ig2State; set => SetProperty(ref _Ig2State, value); }
		string _EmissionErrorMessage;
		public string EmissionErrorMessage { get => _EmissionErrorMessage; set => SetProperty(ref _EmissionErrorMessage, value); }
		bool _FilamentLeadsError;
		public bool FilamentLeadsError { get => _FilamentLeadsError; set => SetProperty(ref _FilamentLeadsError, value); }
		string _FilamentLeadsErrorMessage;
		public string FilamentLeadsErrorMessage { get => _FilamentLeadsErrorMessage; set => SetProperty(ref _FilamentLeadsErrorMessage, value); }
		bool _PiraniInterlock;
		public bool PiraniInterlock { get => _PiraniInterlock; set => SetProperty(ref _PiraniInterlock, value); }
		string _PiraniInterlockMessage;
		public string PiraniInterlockMessage { get => _PiraniInterlockMessage; set => SetProperty(ref _PiraniInterlockMessage, value); }
		bool _ExternalInterlock;
		public bool ExternalInterlock { get => _ExternalInterlock; set => SetProperty(ref _ExternalInterlock, value); }
		string _ExternalInterlockMessage;
		public string ExternalInterlockMessage { get => _ExternalInterlockMessage; set => SetProperty(ref _ExternalInterlockMessage, value); }
		bool _TemperatureError;
		public bool TemperatureError { get => _TemperatureError; set => SetProperty(ref _TemperatureError, value); }
		string _TemperatureErrorMessage;
		public string TemperatureErrorMessage { get => _TemperatureErrorMessage; set => SetProperty(ref _TemperatureErrorMessage, value); }
		bool _PiraniOneError;
		public bool PiraniOneError { get => _PiraniOneError; set => SetProperty(ref _PiraniOneError, value); }
		string _PiraniOneErrorMessage;
		public string PiraniOneErrorMessage { get => _PiraniOneErrorMessage; set => SetProperty(ref _PiraniOneErrorMessage, value); }
		bool _PiraniTwoError;
		public bool PiraniTwoError { get => _PiraniTwoError; set => SetProperty(ref _PiraniTwoError, value); }
		string _PiraniTwoErrorMessage;
		public string PiraniTwoErrorMessage { get => _PiraniTwoErrorMessage; set => SetProperty(ref _PiraniTwoErrorMessage, value); }
		bool _IonGaugeInDegas;
		public bool IonGaugeInDegas { get => _IonGaugeInDegas; set => SetProperty(ref _IonGaugeInDegas, value); }
		string _IonGaugeInDegasMessage;
		public string IonGaugeInDegasMessage { get => _IonGaugeInDegasMessage; set => SetProperty(ref _IonGaugeInDegasMessage, value); }
		bool _IonGaugeControllingBakeout;
		public bool IonGaugeControllingBakeout { get => _IonGaugeControllingBakeout; set => SetProperty(ref _IonGaugeControllingBakeout, value); }
		string _IonGaugeControllingBakeoutMessage;
		public string IonGaugeControllingBakeoutMessage { get => _IonGaugeControllingBakeoutMessage; set => SetProperty(ref _IonGaugeControllingBakeoutMessage, value); }
		bool _IonGaugeInEmission;
		/// <summary>
		/// Requery on change because CommandOnFive is enabled only while the ion gauge is in
		/// emission.
		/// </summary>
		public bool IonGaugeInEmission { get => _IonGaugeInEmission; set => SetProperty(ref _IonGaugeInEmission, value, () => CommandManager.InvalidateRequerySuggested()); }
		string _IonGaugeInEmissionMessage;
		public string IonGaugeInEmissionMessage { get => _IonGaugeInEmissionMessage; set => SetProperty(ref _IonGaugeInEmissionMessage, value); }
		bool _IonGaugeConnected;
		public bool IonGaugeConnected { get => _IonGaugeConnected; set => SetProperty(ref _IonGaugeConnected, value); }
		string _IonGaugeConnectedMessage;
		public string IonGaugeConnectedMessage { get => _IonGaugeConnectedMessage; set => SetProperty(ref _IonGaugeConnectedMessage, value); }
		bool _IonGaugeError;
		public bool IonGaugeError { get => _IonGaugeError; set => SetProperty(ref _IonGaugeError, value); }
		string _IonGaugeErrorMessage;
		public string IonGaugeErrorMessage { get => _IonGaugeErrorMessage; set => SetProperty(ref _IonGaugeErrorMessage, value); }

		string _IonGaugePressure;
		/// <summary>
		/// Pressure strings have private setters; they are written only from status reports and
		/// cleared on disconnect.
		/// </summary>
		public string IonGaugePressure { get => _IonGaugePressure; private set => SetProperty(ref _IonGaugePressure, value); }
		string _PiraniOnePressure;
		public string PiraniOnePressure { get => _PiraniOnePressure; private set => SetProperty(ref _PiraniOnePressure, value); }
		string _PiraniTwoPressure;
		public string PiraniTwoPressure { get => _PiraniTwoPressure; private set => SetProperty(ref _PiraniTwoPressure, value); }

		string _ActiveGaugePressure;
		public string ActiveGaugePressure { get => _ActiveGaugePressure; private set => SetProperty(ref _ActiveGaugePressure, value); }

		/// <summary>
		/// Unpacks the model's current StatusReport into the bindable properties, one pass per
		/// gauge entry, then derives the IG1/IG2 display states and forces a command requery. Many
		/// assignments inside the loop do not depend on the current gauge, so each pass writes the
		/// same values and SetProperty notifies only on the first pass that changes them.
		/// </summary>
		void HandleStatusReport()
		{
			var rep = GaugeController.StatusReport;
			foreach (var gauge in rep.Gauges)
			{
				// Picks a writer for this gauge's pressure text; the two ion gauge writers check
				// Ig2Selected so only the active one reaches IonGaugePressure.
				Action<string>? action = gauge.Gauge switch
				{
					Gauge.Ig1 => new(s => { if (!rep.Status.HasFlag(States.Ig2Selected)) IonGaugePressure = s; }),
					Gauge.Ig2 => new(s => { if (rep.Status.HasFlag(States.Ig2Selected)) IonGaugePressure = s; }),
					Gauge.Pirani1 => new(s => { PiraniOnePressure = s; }),
					Gauge.Pirani2 => new(s => { PiraniTwoPressure = s; }),
					Gauge.ActiveGauge => new(s => { ActiveGaugePressure = s; }),
					_ => null
				};
				// The ion gauge line shows only the ion gauge the controller marks as active. "E2"
				// gives two decimals and a three-digit exponent, e.g. 0.000000123 becomes "1.23E-007".
				action!(gauge.Status.HasFlag(GaugeStatus.Operating) ? $"{gauge.Pressure:E2}" : "Not operating");
				TemperatureError = rep.Error.HasFlag(Errors.OverTemperature);
				TemperatureErrorMessage = TemperatureError ? "Over temperature" : "Ok";
				// Appends the unit to the raw reading, e.g. 120 gives "120 °C".
				BakeTemperature = rep.BakeTemperature.ToString() + " °C";
				switch (gauge.Type)
				{
					case GaugeType.Ion:
						// Only the active ion gauge fills the emission, bakeout, degas and error
						// indicators, so the inactive one cannot overwrite them within the same
						// report.
						if ((!rep.Status.HasFlag(States.Ig2Selected) && gauge.Gauge == Gauge.Ig1) ||
							(rep.Status.HasFlag(States.Ig2Selected) && gauge.Gauge == Gauge.Ig2))
						{
							IonGaugeInEmission = gauge.Status.HasFlag(GaugeStatus.Operating);
							IonGaugeInEmissionMessage = IonGaugeInEmission ? "Running" : "Not running";
							IonGaugeControllingBakeout = gauge.Status.HasFlag(GaugeStatus.ControllingBakout);
							IonGaugeControllingBakeoutMessage = IonGaugeControllingBakeout ? "Running" : "Not running";
							IonGaugeInDegas = gauge.Status.HasFlag(GaugeStatus.Degassing);
							IonGaugeInDegasMessage = IonGaugeInDegas ? "Running" : "Not running";
							// Any nonzero error bit counts as an ion gauge error; the detail lines
							// below break down the specific bits.
							IonGaugeError = gauge.Error != 0;
							IonGaugeErrorMessage = IonGaugeError ? "See below" : "None";

							List<string> errors = new();
							if (gauge.Error.HasFlag(GaugeError.OpenCircuit))
								errors.Add("Filament open circuit");
							if (gauge.Error.HasFlag(GaugeError.OverEmission))
								errors.Add("Over emission");
							if (gauge.Error.HasFlag(GaugeError.OverPressure))
								errors.Add("Over pressure");
							if (gauge.Error.HasFlag(GaugeError.UnderEmission))
								errors.Add("Under emission");
							// Joins the set emission-related bits without spaces, e.g.
							// OverEmission plus OverPressure gives "Over emission,Over pressure".
							// An empty join means none are set: EmissionError becomes false and
							// the text is replaced with "Ok".
							EmissionErrorMessage = string.Join(",", errors);
							EmissionError = EmissionErrorMessage.Length > 0;
							EmissionErrorMessage = EmissionErrorMessage.Length > 0 ? EmissionErrorMessage : "Ok";

							FilamentLeadsError = gauge.Error.HasFlag(GaugeError.FilamentOrLeads);
							FilamentLeadsErrorMessage = FilamentLeadsError ? "Error" : "Ok";
							PiraniInterlock = gauge.Error.HasFlag(GaugeError.InterlockedOrWaitingAutostart);
							PiraniInterlockMessage = PiraniInterlock ? "Interlocked or awaiting autostart" : "Inactive";
							ExternalInterlock = gauge.Error.HasFlag(GaugeError.ExternalInterlock);
							ExternalInterlockMessage = ExternalInterlock ? "Activated" : "Inactive";
						}
						// Filament numbers are tracked for both ion gauges regardless of which is
						// active; any ion gauge entry other than Ig1 is written as IG2.
						if (gauge.Gauge == Gauge.Ig1)
							Ig1FilamentNumber = gauge.Status.HasFlag(GaugeStatus.Filament2) ? "2" : "1";
						else
							Ig2FilamentNumber = gauge.Status.HasFlag(GaugeStatus.Filament2) ? "2" : "1";
						break;
					case GaugeType.Pirani:
						// Pirani gauges report only the open circuit bit here; other error bits
						// are not shown.
						if (gauge.Gauge == Gauge.Pirani1)
						{
							PiraniOneError = gauge.Error.HasFlag(GaugeError.OpenCircuit);
							PiraniOneErrorMessage = PiraniOneError ? "Open circuit" : "Ok";
						}
						if (gauge.Gauge == Gauge.Pirani2)
						{
							PiraniTwoError = gauge.Error.HasFlag(GaugeError.OpenCircuit);
							PiraniTwoErrorMessage = PiraniTwoError ? "Open circuit" : "Ok";
						}
						break;
					// The active gauge contributes only its pressure, written above.
					case GaugeType.Active:
						break;
					default:
						break;
				}
				// Control follows the active gauge only while it reports Operating. IG2 active and
				// usable enables only IG2, IG1 active and usable enables only IG1, and anything
				// else enables both.
				if (rep.Status.HasFlag(States.Ig2Selected)
					&& rep.Gauges.Any(x => x.Gauge == Gauge.Ig2 && x.Status.HasFlag(GaugeStatus.Operating)))
				{
					Ig1CanControl = false;
					Ig2CanControl = true;
				}
				else if (!rep.Status.HasFlag(States.Ig2Selected)
					&& rep.Gauges.Any(x => x.Gauge == Gauge.Ig1 && x.Status.HasFlag(GaugeStatus.Operating)))
				{
					Ig1CanControl = true;
					Ig2CanControl = false;
				}
				else
				{
					Ig1CanControl = Ig2CanControl = true;
				}
				// The bakeout counts as running if any gauge reports ControllingBakout, which drives the
				// toggle below.
				BakeRunning = rep.Gauges.Any(x=>x.Status.HasFlag(GaugeStatus.ControllingBakout));
				// Maps the controller flag to an index: Ig2Selected set gives 1, clear gives 0.
				SelectedIg = rep.Status.HasFlag(States.Ig2Selected) ? 1 : 0;
				RelayA = rep.Relays.HasFlag(Relays.A);
				RelayB = rep.Relays.HasFlag(Relays.B);
				RelayC = rep.Relays.HasFlag(Relays.C);
				RelayD = rep.Relays.HasFlag(Relays.D);
				// First requires the report to contain an entry for the selected ion gauge,
				// otherwise it throws; Connected means the IgDisconnected bit is clear.
				if (SelectedIg == 0) 
					IonGaugeConnected = !rep.Gauges.First(x => x.Gauge == Gauge.Ig1).Status.HasFlag(GaugeStatus.IgDisconnected);
				else
					IonGaugeConnected = !rep.Gauges.First(x => x.Gauge == Gauge.Ig2).Status.HasFlag(GaugeStatus.IgDisconnected);
			}
			// Set after the loop from the last computed value; a report with no gauge entries
			// leaves IonGaugeConnected unchanged.
			IonGaugeConnectedMessage = IonGaugeConnected ? "Ok" : "No";
			// Error takes precedence over emission: with EmissionError and IonGaugeInEmission both
			// true, the selected gauge shows SelectedAndError.
			if (SelectedIg == 0)
			{
				Ig2State = IgState.Deselected;
				if (EmissionError)
					Ig1State = IgState.SelectedAndError;
				else if (IonGaugeInEmission)
					Ig1State = IgState.SelectedAndInEmission;
				else
					Ig1State = IgState.SelectedAndOff;
			}
			else
			{
				Ig1State = IgState.Deselected;
				if (EmissionError)
					Ig2State = IgState.SelectedAndError;
				else if (IonGaugeInEmission)
					Ig2State = IgState.SelectedAndInEmission;
				else
					Ig2State = IgState.SelectedAndOff;
			}
			// Requery after every report because emission, remote and connection state feed the
			// commands' CanExecute.
			Application.Current.Dispatcher.Invoke(delegate
			{
				CommandManager.InvalidateRequerySuggested();
			});

		}
		#region commands
		ICommand? _commandOnFive;
		/// <summary>
		/// Emission at the higher setting is enabled only in remote mode while the ion gauge is
		/// already in emission; the other three commands need remote mode only.
		/// </summary>
		public ICommand CommandOnFive => _commandOnFive ?? new CommandHandler(() => EmissionFive(), () => Remote && IonGaugeInEmission);
		ICommand? _commandOnPointFive;
		public ICommand CommandOnPointFive => _commandOnPointFive ?? new CommandHandler(() => EmissionPointFive(), () => Remote);
		ICommand? _commandOff;
		public ICommand CommandOff => _commandOff ?? new CommandHandler(() => EmissionOff(), () => Remote);
		ICommand? _bakeCommand;
		public ICommand BakeCommand => _bakeCommand ?? new CommandHandler(() => ToggleBake(), () => Remote);

		/// <summary>
		/// Turns off the ion gauge the controller currently reports as active, not the user's
		/// preselection.
		/// </summary>
		void EmissionOff()
		{
			GaugeController.SetIg(SelectedIg, EmissionType.Off);
		}

		/// <summary>
		/// Copies the preselected gauge into SelectedIg before sending, so the command targets the
		/// user's choice; the next status report overwrites SelectedIg from the controller's flag.
		/// </summary>
		void EmissionFive()
		{
			SelectedIg = PreSelectedIg;
			GaugeController.SetIg(SelectedIg, EmissionType.OnFive);
		}

		void EmissionPointFive()
		{
			SelectedIg = PreSelectedIg;
			GaugeController.SetIg(SelectedIg, EmissionType.OnPointFive);
		}

		/// <summary>
		/// Requests the opposite of BakeRunning, which reflects the last report, so a report that
		/// arrives after the click decides the next toggle direction.
		/// </summary>
		void ToggleBake()
		{
			GaugeController.Bake(!BakeRunning);
		}

		/// <summary>
		/// Adapts a pair of delegates to ICommand; the command parameter is ignored by both
		/// CanExecute and Execute.
		/// </summary>
		public class CommandHandler : ICommand
		{
			private readonly Action _action;
			private readonly Func<bool> _canExecute;
			public CommandHandler(Action action, Func<bool> canExecute)
			{
				_action = action;
				_canExecute = canExecute;
			}

			/// <summary>
			/// Subscribes handlers to WPF's global RequerySuggested, so any
			/// InvalidateRequerySuggested call in this class re-evaluates every command bound
			/// through this type.
			/// </summary>
			public event EventHandler? CanExecuteChanged
			{
				add => CommandManager.RequerySuggested += value;
				remove => CommandManager.RequerySuggested -= value;
			}
			public bool CanExecute(object? parameter) => _canExecute();

			public void Execute(object? parameter) => _action();
			public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
		}

		#endregion commands
	}
}
