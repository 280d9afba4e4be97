namespace CloudPanel.Models.Global
{
    public class Error<T>
    {
        public Error(T error)
        {
            this.error = error;
        }

        public T error { get; set; }
    }
}
