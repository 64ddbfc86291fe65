/*
 * Names the two outcomes a ServiceResult carries as its ResultType.
 */
namespace ModernAppService.Loopback
{
    public enum ServiceResultType
    {
        Success,
        Failure
    }
}
