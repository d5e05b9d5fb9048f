/*
 * Five trigger enums, one for each kind of state (Bluetooth, power, idle, sleep, manual switch),
 * each listing only the two or three inputs that change that state.
 */
namespace Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM
{
    public enum BtStateTriggers
    {
        On,
        Off,
    }

    public enum PowerStateTriggers
    {
        Charge,
        Drain,
        LowPower,
    }

    public enum IdleStateTriggers
    {
        Idle,
        Busy
    }

    public enum SleepStateTriggers
    {
        Sleep,
        Resume,
    }
    public enum ManualSwitchStateTriggers
    {
        On,
        Off
    }
}
