/*
 * Idle transition triggers with explicit values 1 and 2, so neither one equals the default zero.
 */
namespace Evritra.Vantage.CoreAddin.CustomEvents.IdleEventContract
{
    public enum IdleTrigger
    {
        EnterIdle = 1,
        ExitIdle = 2
    }
}
