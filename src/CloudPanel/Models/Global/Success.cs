namespace CloudPanel.Models.Global
{
    public class Success<T>
    {
        public Success(T data)
        {
            this.data = data;
        }

        public T data { get; set; }
    }
}
