namespace CloudPanel.Models.Global
{
    public class Error<T>
    {
        public Error(T message)
        {
            Message = message;
        }

        public T Message { get; set; }
    }
}
