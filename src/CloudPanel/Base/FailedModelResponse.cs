namespace CloudPanel.Base
{
    public class FailedModelResponse<T>
    {
        public FailedModelResponse(T error)
        {
            Error = error;
        }

        public T Error { get; set; }
    }
}
