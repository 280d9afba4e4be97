namespace CloudPanel.Base.Models.API
{
    public class ErrorPayload
    {
        public ErrorPayload(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }
}
