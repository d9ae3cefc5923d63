/*
 * Reply shapes: a numeric code with typed data, and a plain string payload.
 */
namespace WelviFen
{
    public class Response<T>
    {
        public int Code { get; set; }

        public T Data { get; set; }
    }

    public class Default
    {
        public string Content { get; set; }
    }
}
