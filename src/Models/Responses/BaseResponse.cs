/*
 * Defines two response envelopes, both with a success flag and a message. The generic one also
 * carries a typed Data payload.
 */
namespace JALRONO.Models.Responses
{
    public class BaseResponse<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    public class BaseResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
