namespace TalroZa.SellOut
{
    /// <summary>
    /// Outcome of an AsyncHelper call: the body that came back, and whether and why it failed.
    /// </summary>
    public class HttpAsyncResult
    {
        public bool IsError { get; set; }

        public string szResponse { get; set; }

        public string ErrorMessage { get; set; }
    }
}
