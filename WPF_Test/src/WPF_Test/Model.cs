/*
 * Drives a serial device through a state machine run on a BackgroundWorker. Run enters
 * Disconnected, where the loop tries one untested serial port per pass until Connect and a status
 * read succeed. In Connected, each pass runs at most one queued action and refreshes StatusReport
 * once sampleInterval has passed, dropping back to Disconnected if the read fails. SetIg,
 * SetRelay, Bake and Remote only enqueue lambdas, so device calls happen on the worker thread.
 * Stop requests cancellation, after which the loop closes the port and enters Stopped.
 */
using Valberio.Equipment.NGC2D_1;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using static Valberio.Equipment.NGC2D_1.NGC2D;

namespace WPF_Test
{
    public class Model : INotifyPropertyChanged
    {
        public enum FsmState { Stopped, Disconnected, Connected }
        /// <summary>
        /// Maps in SetIg to StopIg, StartIg(gauge, false) and StartIg(gauge, true) respectively.
        /// </summary>
        public enum EmissionType { Off, OnPointFive, OnFive}

        private NGC2D ngc;
        private Stopwatch stopwatchLoop;
        #region INPC
        public event PropertyChangedEventHandler PropertyChanged;


        NGC2D.StatusReport _StatusReport;
        /// <summary>
        /// Raw report from the NGC
        /// </summary>
        public NGC2D.StatusReport StatusReport { get => _StatusReport; private set => SetProperty(ref _StatusReport, value, "StatusReport"); }

        FsmState _State;
        /// <summary>
        /// Dictates actions available
        /// </summary>
        public FsmState State { get => _State; private set => SetProperty(ref _State, value, "State"); }

        /// <summary>
        /// Stays -1 until a connection succeeds, then becomes 1 if the report has Ig2Selected,
        /// otherwise 0.
        /// </summary>
        int _InitialIgSelection;
        public int InitialIgSelection { get => _InitialIgSelection; set => SetProperty(ref _InitialIgSelection, value, "InitialIgSelection"); }
        /// <summary>
        /// Reads straight from the device object and raises no change notification; PortName
        /// changes as ports are scanned.
        /// </summary>
        public int Baud { get { return ngc.BaudRate; } }
        public string PortName { get { return ngc.PortName; } }
        #endregion

        TimeSpan sampleInterval = TimeSpan.FromSeconds(2);

        public Model()
        {
            ngc = new NGC2D();
            ngc.BaudRate = 9600;
            _InitialIgSelection = -1;
            // Created here so QueueCommand has a queue before the first connection; gotoState
            // replaces it on every entry to Connected, discarding pending actions.
            commandQueue = new ConcurrentQueue<Action>();
            bgw = new BackgroundWorker();
            bgw.DoWork += new DoWorkEventHandler(Fsm);
            // Only sets State, since gotoState has no setup for Stopped.
            this.gotoState(FsmState.Stopped);
        }

        /// <summary>
        /// If not already running, starts the FSM loop
        /// </summary>
        public void Run()
        {
            // A second Run while the worker is busy does nothing, including after Stop until the
            // loop has exited.
            if (!bgw.IsBusy)
            {
                this.gotoState(FsmState.Disconnected);
                // CancelAsync throws InvalidOperationException unless this is true.
                bgw.WorkerSupportsCancellation = true;
                bgw.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Stops the FSM loop if it is running
        /// </summary>
        public void Stop()
        {
            if (bgw.IsBusy)
            {
                // Only sets CancellationPending; the loop checks it after finishing the current
                // pass.
                bgw.CancelAsync();
            }
        }

        /// <summary>
        /// Send ignition commands to the NGC
        /// </summary>
        /// <param name="gauge">Vacuum gauge to monitor. Must be zero or one.</param>
        public void SetIg(int gauge, EmissionType emission)
        {
            // The lambda captures gauge and emission and runs later on the worker thread; an
            // undefined emission value does nothing.
            QueueCommand(() =>
            {
                switch (emission)
                {
                    default:
                        break;
                    case EmissionType.Off:
                        ngc.StopIg();
                        break;
                    case EmissionType.OnPointFive:
                        ngc.StartIg(gauge, false);
                        break;
                    case EmissionType.OnFive:
                        ngc.StartIg(gauge, true);
                        break;
                }
            });
        }

        /// <summary>
        /// Operate NGC relays.
        /// </summary>
        public void SetRelay(NGC2D.Relays relay, bool state)
        {
            QueueCommand(() => { ngc.SetRelay(relay, state); });
        }

        /// <summary>
        /// Controls the NGC's bakeout relay (outlet 304)
        /// </summary>
        public void Bake(bool state)
        {
            QueueCommand(() => { ngc.SetBake(state); });
        }

        /// <summary>
        /// Controls the NGC's remote relay (outlet 306)
        /// </summary>
        public void Remote(bool state)
        {
            // This 100 ms pause adds to the 100 ms the loop waits after every action.
            QueueCommand(() => { ngc.SetRemote(state); System.Threading.Thread.Sleep(100); });
        }

        ConcurrentQueue<Action> commandQueue;

        /// <summary>
        /// Execute a lambda in the state loop
        /// </summary>
        private void QueueCommand(Action a)
        {
            // Actions requested while Stopped or Disconnected are dropped, not kept for later.
            if (State == FsmState.Connected)
            {
                commandQueue.Enqueue(a);
            }
        }

        BackgroundWorker bgw;
        List<string> availablePorts;
        List<string> portsTested;

        /// <summary>
        /// FSM loop for controlling the NGC's serial port
        /// </summary>
        private void Fsm(object sender, DoWorkEventArgs e)
        {
            do
            {
                switch (State)
                {
                    case FsmState.Stopped:
                        break;
                    case FsmState.Disconnected:
                        // Only newly seen ports are added; ports that disappear stay in the list
                        // until the next entry to Disconnected.
                        availablePorts.AddRange(SerialPort.GetPortNames().Except(availablePorts));
                        // available ports that have not been tested
                        var untestedPorts = availablePorts.Except(portsTested);
                        // Example: with available {COM1, COM3} and tested {COM1}, COM3 is tried.
                        // Once every port has been tried, the tested list is cleared so the next
                        // pass starts again from the first port.
                        if (untestedPorts.Count() > 0)
                        {
                            ngc.PortName = untestedPorts.First();
                            // Marked before the attempt, so a failing port is not retried until
                            // the round ends.
                            portsTested.Add(untestedPorts.First());
                            try
                            {
                                ngc.Connect();
                                StatusReport = ngc.GetStatusReport();
                                // Entering Connected connects and reads a report again, which also
                                // sets InitialIgSelection.
                                gotoState(FsmState.Connected);
                            }
                            catch (Exception)
                            {

                                System.Threading.Thread.Sleep(10);
                            }
                        }
                        else
                        {
                            portsTested = new List<string>();
                            System.Threading.Thread.Sleep(10);
                        }
                        break;
                    case FsmState.Connected:
                        // Only one action per pass, followed by 100 ms, so N queued actions take
                        // at least N × 100 ms.
                        if (commandQueue.TryDequeue(out Action t))
                        {
                            t();
                            System.Threading.Thread.Sleep(100);
                        }
                        if (stopwatchLoop.Elapsed.TotalSeconds > sampleInterval.TotalSeconds)
                        {
                            try
                            {
                                StatusReport = ngc.GetStatusReport();
                            }
                            catch (Exception)
                            {
                                this.gotoState(FsmState.Disconnected);
                                // This leaves the switch, not the loop, and skips the restart; the
                                // next pass scans ports.
                                break;
                            }
                            stopwatchLoop.Restart();
                        }
                        break;
                    default:
                        break;
                }
            } while (!bgw.CancellationPending);
            // Reached only after cancellation.
            ngc.ClosePort();
            gotoState(FsmState.Stopped);
        }

        /// <summary>
        /// Takes the FSM to a State and sets up the machine in that state.
        /// </summary>
        private void gotoState(FsmState nextState)
        {
            State = nextState;
            switch (State)
            {
                case FsmState.Disconnected:
                    ngc.ClosePort();
                    availablePorts = new List<string>();
                    portsTested = new List<string>();
                    break;
                case FsmState.Connected:
                    // A fresh queue per connection keeps actions from an earlier connection from
                    // running on this one.
                    commandQueue = new ConcurrentQueue<Action>();
                    stopwatchLoop = new Stopwatch();
                    stopwatchLoop.Start();
                    ngc.Connect();
                    try
                    {
                        StatusReport = ngc.GetStatusReport();
                        InitialIgSelection = StatusReport.Status.HasFlag(States.Ig2Selected) ? 1 : 0;
                    }
                    catch
                    {
                        // Closes the port and resets both port lists, so scanning starts over.
                        gotoState(FsmState.Disconnected);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Implements INPC boilerplate
        /// </summary>
        protected bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            // Equal values raise no event. Handlers run on the calling thread, which is the worker
            // thread when Fsm sets a property.
            if (!EqualityComparer<T>.Default.Equals(field, newValue))
            {
                field = newValue;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return true;
            }
            return false;
        }
    }
}
