/*
 * Stopped or running; Stopped, the first member, is the enum's default value.
 */
namespace ModernAppService.Loopback
{
    public enum ServiceStatus
    {
        Stopped,
        Running
    }
}
