namespace TalroZa.SellOut
{
    /// <summary>
    /// Parameter of SellOutManager.AddDevice; the device data itself comes from SellOutData.
    /// </summary>
    public class SellOutParam
    {
    }
}
