namespace CloudPanel.Models.Global
{
    public class Success<T>
    {
        public Success(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }
}
