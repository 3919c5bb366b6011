/*
 * One input row for an app and company, with server, credentials and an optional tenant, written
 * as DEFAULT when null.
 */
namespace CalbeNor.Tools.ConnectionGenerator
{
    public class ConnectionIdentifier
    {
        public string IdApp { get; set; }
        public string Company { get; set; }
        public string Server { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Tenant { get; set; }
    }
}
