namespace CloudPanel.Base.Models.API
{
    public class BasePayload<T>
    {
        public BasePayload(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }
}
