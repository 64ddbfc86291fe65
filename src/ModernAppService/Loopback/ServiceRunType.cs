/*
 * Names two ways a child service runs, held in ChildServiceInfo.RunType.
 */
namespace ModernAppService.Loopback
{
    public enum ServiceRunType
    {
        Always,
        OnDemand
    }
}
