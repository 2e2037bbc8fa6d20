namespace Weltetia.Charts.Business
{
    /// <summary>
    /// A web service answer: whether the call succeeded and what it gives back.
    /// </summary>
    public class WeltetiaResponseBase<T1, T2>
    {
        public WeltetiaResponseBase(T1 successful, T2 data)
        {
            Successful = successful;
            Data = data;
        }

        public T1 Successful { get; set; }

        public T2 Data { get; set; }
    }
}
