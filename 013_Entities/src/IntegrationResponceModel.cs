/*
 * Pairs an HTTP status code with an untyped response object.
 */
using System.Net;

namespace Entities
{
    public class IntegrationResponceModel
    {
        public HttpStatusCode Status { get; set; }
        public object Responce { get; set; }
    }
}
