/*
 * Combines five Stateless state machines (idle, sleep, power source, Bluetooth and a manual
 * switch) into one decision, reported through the Activate and Sleep events. Callers push triggers
 * through the Fire overloads, which take the write lock and fire a trigger only if the current
 * state permits it. Every state's entry action re-evaluates AllSwitchesOn and raises Activate or
 * Sleep. Manual On also restarts a timer of ActiveTimeSpan seconds, and when that timer elapses
 * the manual switch is forced Off. Initial power and Bluetooth states come from the system power
 * status and a registry value.
 */
using Evritra.VantageService.Utilities;
using Stateless;
using System;
using System.Threading;
using System.Timers;
using Vanara.PInvoke;

namespace Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM
{
    public class BleAdsFsm : IDisposable
    {
        private static readonly Lazy<BleAdsFsm> InstanceLazy = new Lazy<BleAdsFsm>(() => new BleAdsFsm());
        /// <summary>
        /// Static fields, so every instance shares them, and each new BleAdsFsm replaces them in
        /// CreateFsm.
        /// </summary>
        private static StateMachine<IdleState, IdleStateTriggers> _idleFsm;
        private static StateMachine<SleepState, SleepStateTriggers> _sleepFsm;

        private static StateMachine<PowerState, PowerStateTriggers> _powerFsm;
        private static StateMachine<BluetoothState, BtStateTriggers> _btFsm;
        private static StateMachine<ManualSwitchState, ManualSwitchStateTriggers> _manualSwitchFsm;
        private readonly System.Timers.Timer _activeTimeout;
        /// <summary>
        /// True only while ActiveTimeout_Elapsed fires Off, so the Off entry action can tell a
        /// timeout from a caller's request.
        /// </summary>
        private bool _timedOut;

        /// <summary>
        /// Recursion is required: ActiveTimeout_Elapsed holds the write lock while calling Fire,
        /// which enters it again. Entry actions also call AllSwitchesOn, which takes the read lock
        /// while the write lock is held.
        /// </summary>
        private readonly ReaderWriterLockSlim _readerWriterLockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public event EventHandler Activate;
        public event EventHandler Sleep;

        public static BleAdsFsm Instance => InstanceLazy.Value;

        public BleAdsFsm()
        {
            CreateFsm();

            _activeTimeout = new System.Timers.Timer();
            var second = Convert.ToDouble(BleMonitorConfig.GetBleMonitorConfig()?.ActiveTimeSpan ?? "60");
            var timeSpan = TimeSpan.FromSeconds(second);
            _activeTimeout.Interval = timeSpan.TotalMilliseconds;
            _activeTimeout.Elapsed += ActiveTimeout_Elapsed;

            // Stateless runs OnEntry only when a state is entered by a transition, so the initial
            // states raise no events at construction.
            _idleFsm.Configure(IdleState.Idle)
                .OnEntry(HandleSwitchState)
                .Permit(IdleStateTriggers.Busy, IdleState.Busy);

            _idleFsm.Configure(IdleState.Busy)
                .OnEntry(HandleSwitchState)
                .Permit(IdleStateTriggers.Idle, IdleState.Idle);

            _sleepFsm.Configure(SleepState.Sleep)
                .OnEntry(HandleSwitchState)
                .Permit(SleepStateTriggers.Resume, SleepState.Running);
            _sleepFsm.Configure(SleepState.Running)
                .OnEntry(HandleSwitchState)
                .Permit(SleepStateTriggers.Sleep, SleepState.Sleep);

            _powerFsm.Configure(PowerState.DC)
                .OnEntry(HandleSwitchState)
                .Permit(PowerStateTriggers.Charge, PowerState.AC)
                .Permit(PowerStateTriggers.LowPower, PowerState.LowPower);

            _powerFsm.Configure(PowerState.AC)
                .OnEntry(HandleSwitchState)
                .Permit(PowerStateTriggers.Drain, PowerState.DC)
                .Permit(PowerStateTriggers.LowPower, PowerState.LowPower);

            _powerFsm.Configure(PowerState.LowPower)
                .OnEntry(HandleSwitchState)
                .Permit(PowerStateTriggers.Charge, PowerState.AC);

            _btFsm.Configure(BluetoothState.On)
                .OnEntry(HandleSwitchState)
                .Permit(BtStateTriggers.Off, BluetoothState.Off);
            _btFsm.Configure(BluetoothState.Off)
                .OnEntry(HandleSwitchState)
                .Permit(BtStateTriggers.On, BluetoothState.On);

            // PermitReentry lets On fire while already On and reruns HandleManualSwitch, so each
            // manual On restarts the active window.
            _manualSwitchFsm.Configure(ManualSwitchState.On).OnEntry(HandleManualSwitch)
                .PermitReentry(ManualSwitchStateTriggers.On)
                .Permit(ManualSwitchStateTriggers.Off, ManualSwitchState.Off);

            // After a timeout, the Off entry re-evaluates the other machines, so Busy, Running, AC
            // and Bluetooth On can still raise Activate. An Off requested by a caller always
            // raises Sleep.
            _manualSwitchFsm.Configure(ManualSwitchState.Off)
                .OnEntry(() => { _activeTimeout.Stop(); if (_timedOut) HandleSwitchState(); else Sleep?.Invoke(null, null); })
                .PermitReentry(ManualSwitchStateTriggers.Off)
                .Permit(ManualSwitchStateTriggers.On, ManualSwitchState.On);
        }
        public void Dispose()
        {
            _readerWriterLockSlim.Dispose();
            _activeTimeout.Elapsed -= ActiveTimeout_Elapsed;
            _activeTimeout.Stop();
            _activeTimeout.Dispose();
        }

        /// <summary>
        /// A trigger the current state does not permit is ignored, for example Idle while already
        /// Idle.
        /// </summary>
        public void Fire(IdleStateTriggers trigger)
        {
            _readerWriterLockSlim.EnterWriteLock();
            using (new DisposeAction(() => _readerWriterLockSlim.ExitWriteLock()))
            {
                if (_idleFsm.CanFire(trigger))
                {
                    _idleFsm.Fire(trigger);
                }
            }
        }

        public void Fire(SleepStateTriggers trigger)
        {
            _readerWriterLockSlim.EnterWriteLock();
            using (new DisposeAction(() => _readerWriterLockSlim.ExitWriteLock()))
            {
                if (_sleepFsm.CanFire(trigger))
                {
                    _sleepFsm.Fire(trigger);
                }
            }
        }

        public void Fire(PowerStateTriggers trigger)
        {
            _readerWriterLockSlim.EnterWriteLock();
            using (new DisposeAction(() => _readerWriterLockSlim.ExitWriteLock()))
            {
                if (_powerFsm.CanFire(trigger))
                {
                    _powerFsm.Fire(trigger);
                }
            }
        }

        public void Fire(BtStateTriggers trigger)
        {
            _readerWriterLockSlim.EnterWriteLock();
            using (new DisposeAction(() => _readerWriterLockSlim.ExitWriteLock()))
            {
                if (_btFsm.CanFire(trigger))
                {
                    _btFsm.Fire(trigger);
                }
            }
        }

        /// <summary>
        /// Manual On is dropped unless Bluetooth is On and the sleep machine is Running. Off is
        /// permitted from both states.
        /// </summary>
        public void Fire(ManualSwitchStateTriggers trigger)
        {
            _readerWriterLockSlim.EnterWriteLock();
            using (new DisposeAction(() => _readerWriterLockSlim.ExitWriteLock()))
            {
                if (_manualSwitchFsm.CanFire(trigger))
                {
                    if (trigger == ManualSwitchStateTriggers.On)
                    {
                        if (!_btFsm.IsInState(BluetoothState.On) || !_sleepFsm.IsInState(SleepState.Running))
                        {
                            LogUtil.Logger.Trace($"BtState:{_btFsm.State}, SleepState:{_sleepFsm.State}");
                            return;
                        }
                    }
                    _manualSwitchFsm.Fire(trigger);
                }
            }
        }

        /// <summary>
        /// Calling Stop before Start resets the countdown to the full interval.
        /// </summary>
        public void HandleManualSwitch()
        {
            _activeTimeout.Stop();
            _activeTimeout.Start();
            HandleSwitchState();
        }

        public void HandleSwitchState()
        {
            if (AllSwitchesOn())
            {
                Activate?.Invoke(null, null);
            }
            else
            {
                Sleep?.Invoke(null, null);
            }
        }

        private void ActiveTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping the timer first keeps it from firing again while the switch turns Off.
            _activeTimeout.Stop();
            _readerWriterLockSlim.EnterWriteLock();
            // The DisposeAction clears _timedOut only after Fire returns, so the Off entry action
            // sees true.
            using (new DisposeAction(() => { _timedOut = false; _readerWriterLockSlim.ExitWriteLock(); }))
            {
                _timedOut = true;
                // If the switch is already Off, PermitReentry still runs the Off entry action.
                Fire(ManualSwitchStateTriggers.Off);
            }
        }

        /// <summary>
        /// For example, Busy, Running, AC and Bluetooth On give true whatever the manual state.
        /// Bluetooth On with manual On gives true even on DC or Idle. Bluetooth Off always gives
        /// false.
        /// </summary>
        private bool AllSwitchesOn()
        {
            _readerWriterLockSlim.EnterReadLock();
            using (new DisposeAction(() => _readerWriterLockSlim.ExitReadLock()))
            {
                var idle = _idleFsm.IsInState(IdleState.Busy) && _sleepFsm.IsInState(SleepState.Running)
                                                              && _powerFsm.IsInState(PowerState.AC) && _btFsm.IsInState(BluetoothState.On);
                var manu = _btFsm.IsInState(BluetoothState.On) && _manualSwitchFsm.IsInState(ManualSwitchState.On);
                LogUtil.Logger.Trace($@"IdleState:{_idleFsm.State}, SleepState:{_sleepFsm.State}, powerState:{_powerFsm.State}, btState:{_btFsm.State}, manuallySwitchState:{_manualSwitchFsm.State}.");
                return idle || manu;
            }
        }

        /// <summary>
        /// Must run before the Configure calls in the constructor, because it replaces the power
        /// and Bluetooth machines and configuration applies only to the machines assigned at that
        /// time.
        /// </summary>
        private void CreateFsm()
        {
            try
            {
                _idleFsm = new StateMachine<IdleState, IdleStateTriggers>(IdleState.Busy);
                _sleepFsm = new StateMachine<SleepState, SleepStateTriggers>(SleepState.Running);
                _manualSwitchFsm = new StateMachine<ManualSwitchState, ManualSwitchStateTriggers>(ManualSwitchState.Off);
                //power
                _powerFsm = new StateMachine<PowerState, PowerStateTriggers>(PowerState.DC);
                _btFsm = new StateMachine<BluetoothState, BtStateTriggers>(BluetoothState.Off);
                // Replaces the DC-start power machine with one that starts in AC when the system
                // reports AC online.
                if (Kernel32.GetSystemPowerStatus(out var status) && status.ACLineStatus == Kernel32.AC_STATUS.AC_ONLINE)
                {
                    _powerFsm = new StateMachine<PowerState, PowerStateTriggers>(PowerState.AC);
                }
                //hid device not found because of bluetooth is turned OFF, use registry key just now to get bt state.
                if (VantageService.Utilities.DeviceInformation.Device.Registry.QueryValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\bthserv\Parameters\BluetoothControlPanelTasks", "State", true)?.Equals("1") ?? false)
                {
                    _btFsm = new StateMachine<BluetoothState, BtStateTriggers>(BluetoothState.On);
                }
            }
            catch (Exception e)
            {
                // The exception is logged as a warning and construction continues with whatever
                // machines had been assigned.
                LogUtil.Logger.Warn(e.Message);
            }
        }

        internal enum IdleState
        {
            Idle,
            Busy
        }

        internal enum SleepState
        {
            Sleep,
            Running
        }

        internal enum PowerState
        {
            AC,
            DC,
            LowPower
        }

        internal enum BluetoothState
        {
            On,
            Off
        }

        internal enum ManualSwitchState
        {
            On,
            Off
        }
    }
}
