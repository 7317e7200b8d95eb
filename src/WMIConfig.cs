/*
 * Holds the WMI connection settings. WMIRequest connects without explicit credentials unless both
 * userid and password are non-empty, and timeout is in seconds, 30 by default.
 */
namespace PrideTix
{
    public class WmiConfig
    {
        public string userid;
        public string password;
        public int timeout;

        public WmiConfig()
        {
            userid = "";
            password = "";
            timeout = 30;
        }

        public WmiConfig(string userid, string password, short timeout)
        {
            this.userid = userid;
            this.password = password;
            this.timeout = timeout;
        }
    }
}
