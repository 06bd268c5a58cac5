/*
 * Generic platform reply wrapper with a numeric code, a message, a typed Data payload and an Ok
 * flag.
 */
namespace AlnoNo.Ceb.WinApp.Dto
{
    public class WebApiResult<T>
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        public T Data { get; set; }
        public bool Ok { get; set; }
    }

}
