/*
 * A reply body that holds a message text and a numeric status code.
 */
namespace Galvera.Api.Models
{
    public class Status
    {
        public string Message { get; set; }

        public int StatusCode { get; set; }
    }
}
