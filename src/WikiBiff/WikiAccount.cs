/*
 * Polls a wiki's api.php for one account over hand-built HTTP/1.0 requests on port 80, reporting
 * whether the account has new talk-page messages and which watched pages were edited recently.
 * Every request goes through WebRequest, which returns the whole reply as text or null; callers
 * split the headers from the body at the blank line and read the body with XmlReader.
 * CheckMessages and CheckWatchlist both call CheckLogin first, which runs AttemptLogin when there
 * are no session cookies or one has expired; AttemptLogin leaves the cookies in cookies and cks
 * for later Cookie headers. ClearNewMessages needs talkPageUrl, which CheckMessages fills through
 * FigureOutTalkPageURL. Results are reported as text in lastStatus and lastWlStatus.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Xml;
using System.Web;

namespace WikiBiff
{
    /// <summary>
    /// One watchlist edit found by CheckWatchlist: the page title, a link to the diff against the
    /// previous revision, and the edit time converted to UTC.
    /// </summary>
    public struct WatchlistResult
    {
        public string title;
        public string url;
        public DateTime timestamp;
    }

    /// <summary>
    /// Holds one login's settings, its session cookies and the latest status texts; every check
    /// blocks the calling thread on socket I/O.
    /// </summary>
    public class WikiAccount
    {
        /// <summary>
        /// Used both for TcpClient.Connect and for the Host header.
        /// </summary>
        public string server;
        /// <summary>
        /// Prefixed directly to "api.php" and "index.php", so it has to start and end with '/',
        /// e.g. "/w/" gives "/w/api.php".
        /// </summary>
        public string apipath;
        public string username;
        public string password;
        /// <summary>
        /// Gates new-message checking in CheckMessages; watchlist checking is gated separately by
        /// watchWatchlist.
        /// </summary>
        public bool enabled;
        /// <summary>
        /// "name=value" strings rebuilt by ParseCookies from cookies, joined with "; " into every
        /// Cookie header.
        /// </summary>
        private string[] cks;

        /// <summary>
        /// Outcome text of login and new-message checks; watchlist checks write lastWlStatus
        /// instead.
        /// </summary>
        public string lastStatus;
        public int idNum;
        /// <summary>
        /// Session cookies from the last login; CheckLogin uses their count and expiry times to
        /// decide whether to log in again.
        /// </summary>
        private CookieCollection cookies;
        /// <summary>
        /// Server-relative path of the user's talk page, null until FigureOutTalkPageURL succeeds;
        /// CheckMessages computes it only once.
        /// </summary>
        public string talkPageUrl;

        /// <summary>
        /// Each pair below becomes one wlshow filter in CheckWatchlist; when both of a pair are
        /// set, the positive flag wins.
        /// </summary>
        public bool watchWatchlist;
        public bool minor;
        public bool nominor;
        public bool bot;
        public bool nobot;
        public bool anon;
        public bool noanon;

        public bool launchOnClick;
        public bool clearAlert;

        public int maxDiffs;

        /// <summary>
        /// UTC lower bound of the watchlist window; CheckWatchlist reads it but does not change it.
        /// </summary>
        public DateTime lastTime;
        public string lastWlStatus;

        /// <summary>
        /// Fresh for each instance, so two accounts with identical settings still get distinct
        /// values.
        /// </summary>
        public Guid guid;

        /// <summary>
        /// Only stores settings and sets the starting status; no network traffic happens until a
        /// check method runs.
        /// </summary>
        public WikiAccount(int id, string serverstr, string apipathstr, string usernamestr, string passwordstr, bool enabledvar, bool watchlist, bool watchminor, bool ignoreminor, bool watchbot, bool ignorebot, bool watchanon, bool ignoreanon, bool launch, bool clear, int diffMax)
        {
            idNum = id;
            server = serverstr;
            apipath = apipathstr;
            username = usernamestr;
            password = passwordstr;
            talkPageUrl = null;

            cookies = new CookieCollection();

            enabled = enabledvar;
            watchWatchlist = watchlist;
            minor = watchminor;
            nominor = ignoreminor;
            bot = watchbot;
            nobot = ignorebot;
            anon = watchanon;
            noanon = ignoreanon;
            launchOnClick = launch;
            clearAlert = clear;
            // Starting the window at construction time means the first watchlist check reports
            // only edits made after this point.
            lastTime = DateTime.Now.ToUniversalTime();
            maxDiffs = diffMax;

            guid = Guid.NewGuid();

            // Only the first null setting is reported, in this order; empty strings pass here and
            // are caught later by CheckMessages and CheckWatchlist.
            if (server == null)
                lastStatus = "Server address not found in registry";
            else if (apipath == null)
                lastStatus = "Script directory path not found in registry";
            else if (username == null)
                lastStatus = "Username not found in registry";
            else if (password == null)
                lastStatus = "Password not found in registry";
            else if (!enabled && !watchWatchlist)
                lastStatus = "Nothing selected to watch";
            else
                lastStatus = "(none)";

            lastWlStatus = "(none)";
        }

        /// <summary>
        /// Sends the raw request text and collects the reply until the server closes the connection
        /// or 65535 bytes have arrived. Any exception while connecting, writing or reading gives
        /// null, which callers treat as a connection failure.
        /// </summary>
        private string WebRequest(string request)
        {
            TcpClient tcpc = new TcpClient();
            UTF8Encoding enc = new UTF8Encoding();
            NetworkStream netstr;
            int i, ctr, size;
            byte[] buffer = new byte[65536];
            byte[] tmp = new byte[256];

            // These timeouts apply to each single send or receive call, not to the whole exchange.
            tcpc.ReceiveTimeout = 10000;
            tcpc.SendTimeout = 10000;

            try
            {
                // Only port 80 is tried; there is no TLS.
                tcpc.Connect(server, 80);
            }
            catch
            {
                return null;
            }
            netstr = tcpc.GetStream();

            try
            {
                netstr.Write(enc.GetBytes(request), 0, enc.GetByteCount(request));
            }
            catch
            {
                return null;
            }

            // ctr counts bytes stored so far; reading stops when a Read returns 0 (the server
            // closed, which Connection: close in every request leads to) or when the buffer limit
            // is reached, and bytes beyond the limit are dropped.
            ctr = 0;
            do
            {
                try
                {
                    size = netstr.Read(tmp, 0, 256);
                }
                catch
                {
                    return null;
                }
                for (i = 0; i < size && ctr < 65535; i++)
                {
                    buffer[ctr++] = tmp[i];
                }
            } while (ctr < 65535 & size > 0);
            tcpc.Close();

            // The whole 65536-byte buffer is decoded, so the unused zero tail turns into NUL
            // characters that are removed here; e.g. a 1000-byte reply leaves 64536 NULs to strip.
            return enc.GetString(buffer).Replace("\0", "");
        }

        /// <summary>
        /// Replaces cookies with the cookies set by the given header lines and rebuilds cks from
        /// them. Returns false and sets lastStatus if a Set-Cookie line has no '=' in its first
        /// part.
        /// </summary>
        private bool ParseCookies(string[] hdrs)
        {
            cookies = new CookieCollection();
            Cookie ck;
            string[] sCookie;
            string[] sCookieVal;

            for (int i = 0; i < hdrs.Length; i++)
            {
                // "Set-Cookie:" is 11 characters, so Substring(11) leaves the cookie text; the
                // match ignores case.
                if (hdrs[i].Length > 11 && hdrs[i].Trim().StartsWith("Set-Cookie:", StringComparison.InvariantCultureIgnoreCase))
                {
                    ck = new Cookie();
                    sCookie = hdrs[i].Trim().Substring(11).Split(';');
                    // For "Set-Cookie: sid=abc; path=/" the first part "sid=abc" gives name "sid"
                    // and value "abc"; later parts are attributes.
                    sCookieVal = sCookie[0].Trim().Split('=');
                    if (sCookieVal.Length < 2)
                    {
                        lastStatus = "Response from server not understood while trying to login";
                        return false;
                    }
                    ck.Name = sCookieVal[0].Trim();
                    ck.Value = sCookieVal[1].Trim();
                    // A cookie without a parseable expires attribute is treated as never expiring,
                    // so it alone never triggers a re-login in CheckLogin.
                    ck.Expires = DateTime.MaxValue;
                    for (int j = 1; j < sCookie.Length; j++)
                    {
                        sCookieVal = sCookie[j].Trim().Split('=');
                        if (sCookieVal.Length >= 2)
                        {
                            if (sCookieVal[0].Equals("expires", StringComparison.InvariantCultureIgnoreCase))
                            {
                                try
                                {
                                    ck.Expires = DateTime.Parse(sCookieVal[1]);
                                }
                                catch
                                {
                                    ck.Expires = DateTime.MaxValue;
                                }
                            }
                        }
                    }
                    cookies.Add(ck);
                }
            }

            // cks is rebuilt from scratch, so it reflects only the latest response's cookies.
            cks = new string[0];
            for (int i = 0; i < cookies.Count; i++)
            {
                Array.Resize<string>(ref cks, cks.Length + 1);
                cks[i] = cookies[i].Name + "=" + cookies[i].Value;
            }

            return true;
        }

        /// <summary>
        /// Logs in with username and password, following the token handshake: if the first reply
        /// says NeedToken, it sends the same credentials again with the returned token and the
        /// cookies from the first reply. On success the cookies of the final reply become the
        /// session; on any failure lastStatus explains it and false is returned.
        /// </summary>
        private bool AttemptLogin()
        {
            // Both values are URL-encoded because they go into a form-encoded POST body.
            string data = "action=login&format=xml&lgname=" + HttpUtility.UrlEncode(username) + "&lgpassword=" + HttpUtility.UrlEncode(password);
            UTF8Encoding enc = new UTF8Encoding();
            // Content-Length counts UTF-8 bytes, matching the encoding WebRequest uses to send, so
            // non-ASCII passwords are not cut short.
            string message = "POST " + apipath.Trim() + "api.php HTTP/1.0\r\nHost: " + server.Trim() + "\r\nConnection: close\r\nContent-Length: " + enc.GetByteCount(data).ToString() + "\r\nAccept: text/xml\r\nContent-Type: application/x-www-form-urlencoded\r\nAccept-Charset: utf-8\r\nUser-agent: WikiBiff\r\n\r\n" + data;

            string tcpresponse;
            string[] response, heads, headparts;
            int statusCode;
            XmlReader xrd;

            tcpresponse = WebRequest(message);
            if (tcpresponse == null)
            {
                lastStatus = "Could not connect to server '" + server.Trim() + "' while trying to login";
                return false;
            }

            // Evaluate result, parse out cookies, tokens, error messages
            response = tcpresponse.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
            // heads[0] is the status line, e.g. "HTTP/1.1 200 OK", whose second token gives 200.
            heads = response[0].Split(new string[] { "\r\n" }, StringSplitOptions.None);
            headparts = heads[0].Split(' ');

            statusCode = int.Parse(headparts[1]);
            // Only 2xx codes (and anything below 100) fall through to body parsing.
            if (statusCode >= 100 && statusCode < 200)
            {
                lastStatus = "Unexpected response code received from server while trying to login";
                return false;
            }
            if (statusCode >= 300 && statusCode < 500)
            {
                lastStatus = "Error received from server (script directory path is probably bad) while trying to login";
                return false;
            }
            if (statusCode >= 500)
            {
                lastStatus = "Server encountered an error while trying to login";
                return false;
            }
            if (response.Length < 2)
            {
                lastStatus = "Response from server not understood while trying to login";
                return false;
            }

            // Only the text between the first and second blank line is parsed as the body.
            xrd = XmlReader.Create(new System.IO.StringReader(response[1]));

            try
            {
                if (!xrd.ReadToFollowing("login")) { lastStatus = "Response from server not understood while trying to login"; xrd.Close(); return false; }
                // Skips any login element without a result attribute until one has it or none
                // remain.
                while (!xrd.MoveToAttribute("result") && xrd.ReadToFollowing("login")) { }
                if (!xrd.MoveToAttribute("result")) { lastStatus = "Response from server not understood while trying to login"; xrd.Close(); return false; }
                // A token reply carries a session cookie that must go back with the token, so the
                // cookies are parsed from this first reply before building the second request.
                if (xrd.Value.Equals("NeedToken", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!ParseCookies(heads)) { xrd.Close(); return false; }

                    // The reader sits on the result attribute; it has to return to the element
                    // before reading its token attribute.
                    xrd.MoveToElement();
                    if (!xrd.MoveToAttribute("token")) { lastStatus = "Response from server not understood while trying to login"; xrd.Close(); return false; }
                    data = "action=login&format=xml&lgname=" + HttpUtility.UrlEncode(username) + "&lgpassword=" + HttpUtility.UrlEncode(password) + "&lgtoken=" + HttpUtility.UrlEncode(xrd.Value);
                    message = "POST " + apipath.Trim() + "api.php HTTP/1.0\r\nHost: " + server.Trim() + "\r\nConnection: close\r\nContent-Length: " + enc.GetByteCount(data).ToString() + "\r\nAccept: text/xml\r\n";
                    // No Cookie header is sent when the first reply set no cookies.
                    if (cks.Length > 0)
                        message += "Cookie: " + string.Join("; ", cks) + "\r\n";
                    message += "Content-Type: application/x-www-form-urlencoded\r\nAccept-Charset: utf-8\r\nUser-agent: WikiBiff\r\n\r\n" + data;
                    tcpresponse = WebRequest(message);
                    if (tcpresponse == null)
                    {
                        lastStatus = "Could not connect to server '" + server.Trim() + "' while trying to login";
                        return false;
                    }

                    response = tcpresponse.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
                    heads = response[0].Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    headparts = heads[0].Split(' ');

                    statusCode = int.Parse(headparts[1]);
                    if (statusCode >= 100 && statusCode < 200)
                    {
                        lastStatus = "Unexpected response code received from server while trying to login";
                        return false;
                    }
                    if (statusCode >= 300 && statusCode < 500)
                    {
                        lastStatus = "Error received from server (script directory path is probably bad) while trying to login";
                        return false;
                    }
                    if (statusCode >= 500)
                    {
                        lastStatus = "Server encountered an error while trying to login";
                        return false;
                    }
                    if (response.Length < 2)
                    {
                        lastStatus = "Response from server not understood while trying to login";
                        return false;
                    }

                    // The reader is re-created on the second reply so the Success check below
                    // reads that reply's result.
                    xrd.Close();
                    xrd = XmlReader.Create(new System.IO.StringReader(response[1]));
                    if (!xrd.ReadToFollowing("login")) { lastStatus = "Response from server not understood while trying to login"; xrd.Close(); return false; }
                    while (!xrd.MoveToAttribute("result") && xrd.ReadToFollowing("login")) { }
                    if (!xrd.MoveToAttribute("result")) { lastStatus = "Response from server not understood while trying to login"; xrd.Close(); return false; }
                }
                // In both paths the reader now sits on the result attribute of the last login
                // reply.
                if (!xrd.Value.Equals("Success", StringComparison.InvariantCultureIgnoreCase))
                {
                    // An unrecognised result code leaves only this prefix in lastStatus.
                    lastStatus = "Server rejected login: ";
                    if (xrd.Value.Equals("NoName", StringComparison.InvariantCultureIgnoreCase)) lastStatus += "username wasn't specified";
                    if (xrd.Value.Equals("Illegal", StringComparison.InvariantCultureIgnoreCase)) lastStatus += "illegal username providied";
                    if (xrd.Value.Equals("NotExists", StringComparison.InvariantCultureIgnoreCase)) lastStatus += "username doesn't exist";
                    if (xrd.Value.Equals("EmptyPass", StringComparison.InvariantCultureIgnoreCase)) lastStatus += "password wasn't provided";
                    if (xrd.Value.Equals("WrongPass", StringComparison.InvariantCultureIgnoreCase)) lastStatus += "incorrect password provided";
                    if (xrd.Value.Equals("WrongPluginPass", StringComparison.InvariantCultureIgnoreCase)) lastStatus += "incorrect password provided";
                    if (xrd.Value.Equals("CreateBlocked", StringComparison.InvariantCultureIgnoreCase)) lastStatus += "the wiki tried to automatically create a new account, but your IP is blocked";
                    if (xrd.Value.Equals("Throttled", StringComparison.InvariantCultureIgnoreCase)) lastStatus += "too many failed login attempts (logins generally disabled for 5 minutes when this happens)";
                    xrd.Close();
                    return false;
                }
                xrd.Close();
            }
            catch
            {
                lastStatus = "Response from server not understood while trying to login";
                return false;
            }

            // Read cookies
            return ParseCookies(heads);
        }

        /// <summary>
        /// Asks the server for its namespace list, finds the namespace whose canonical name is
        /// "User talk", and builds talkPageUrl from its local name and the username. Returns false
        /// with lastStatus set if the request or parsing fails.
        /// </summary>
        public bool FigureOutTalkPageURL()
        {
            string message, tcpresponse;
            string[] response, heads, headparts;

            int statusCode;
            XmlReader xrd;
            string talkNamespace = null;

            // Grab namespaces list
            message = "GET " + apipath.Trim() + "api.php?action=query&meta=siteinfo&siprop=namespaces&format=xml HTTP/1.0\r\nHost: " + server.Trim() + "\r\nConnection: close\r\nAccept: text/xml\r\nContent-Type: application/x-www-form-urlencoded\r\nAccept-Charset: utf-8\r\nUser-agent: WikiBiff\r\n\r\n";
            tcpresponse = WebRequest(message);
            if (tcpresponse == null)
            {
                lastStatus = "Could not connect to server '" + server.Trim() + "' while trying to figure out the URL of your user talk page";
                return false;
            }
            response = tcpresponse.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
            heads = response[0].Split(new string[] { "\r\n" }, StringSplitOptions.None);
            headparts = heads[0].Split(' ');

            statusCode = int.Parse(headparts[1]);
            if (statusCode >= 100 && statusCode < 200)
            {
                lastStatus = "Unexpected response code received from server while trying to figure out the URL of your user talk page";
                return false;
            }
            if (statusCode >= 300 && statusCode < 500)
            {
                lastStatus = "Error received from server (script directory path is probably bad) while trying to figure out the URL of your user talk page";
                return false;
            }
            if (statusCode >= 500)
            {
                lastStatus = "Server encountered an error while trying to figure out the URL of your user talk page";
                return false;
            }
            if (response.Length < 2)
            {
                lastStatus = "Response from server not understood while trying to figure out the URL of your user talk page";
                return false;
            }

            xrd = XmlReader.Create(new System.IO.StringReader(response[1]));

            try
            {
                // Read runs before the null check, so scanning stops on the read after the
                // namespace is found.
                while (xrd.Read() && talkNamespace == null)
                {
                    if (xrd.Name.Equals("ns"))
                    {
                        if (xrd.MoveToAttribute("canonical"))
                        {
                            if (xrd.Value.Equals("User talk"))
                            {
                                xrd.MoveToElement();
                                // The element text is the wiki's local name for the namespace,
                                // which can differ from the canonical attribute.
                                talkNamespace = xrd.ReadString();
                            }
                        }
                    }
                }
                xrd.Close();
            }
            catch
            {
                lastStatus = "Response from server not understood while trying to figure out the URL of your user talk page";
                return false;
            }

            // For local name "User talk" and username "Example" this gives "User_talk:Example",
            // URL-encoded into the title parameter as "User_talk%3aExample".
            talkNamespace = talkNamespace.Replace(' ', '_');
            talkPageUrl = apipath + "index.php?title=" + HttpUtility.UrlEncode(talkNamespace + ":" + username);

            return true;
        }

        /// <summary>
        /// Logs in again when there are no cookies or any cookie's expiry is before the current
        /// local time; otherwise the existing session is assumed valid without asking the server.
        /// </summary>
        private bool CheckLogin()
        {
            int i;
            bool backinTime = false;

            for (i = 0; i < cookies.Count; i++)
            {
                if (cookies[i].Expires < DateTime.Now)
                    backinTime = true;
            }

            if (cookies.Count == 0 | backinTime)
            {
                return AttemptLogin();
            }

            return true;
        }

        /// <summary>
        /// Treats a null reply (WebRequest failed) or a non-2xx status as an error; e.g. "HTTP/1.0
        /// 200 OK..." splits so that h[1] is "200", giving false.
        /// </summary>
        private bool DidError(string text)
        {
            int i;
            string[] h;

            if (text == null)
                return true;

            h = text.Split(' ');
            if (h.Length < 2)
                return true;
            i = int.Parse(h[1]);
            if (i >= 200 && i < 300)
                return false;

            return true;
        }

        /// <summary>
        /// Returns true only when the server reports new talk-page messages for the logged-in user;
        /// every other outcome returns false with lastStatus explaining why. It validates settings,
        /// makes sure of a login, computes talkPageUrl once, then queries userinfo with the session
        /// cookies.
        /// </summary>
        public bool CheckMessages()
        {
            string message, tcpresponse;
            string[] response;

            XmlReader rdr;

            if (username == null || username.Trim().Length == 0)
            {
                lastStatus = "Username not specified";
                return false;
            }
            if (password == null || password.Trim().Length == 0)
            {
                lastStatus = "Password not specified";
                return false;
            }
            // When watchlist checking is still on, lastStatus is left as it was, since this
            // account is then used only for the watchlist.
            if (!enabled)
            {
                if (!watchWatchlist) lastStatus = "Nothing selected to check";
                return false;
            }
            if (server == null || server.Trim().Length == 0)
            {
                lastStatus = "Server address missing";
                return false;
            }
            if (apipath == null || apipath.Trim().Length == 0)
            {
                lastStatus = "Script directory path missing";
                return false;
            }

            if (!CheckLogin())
                return false;

            // talkPageUrl is computed only once per instance; later calls reuse it.
            if (talkPageUrl == null)
            {
                if (!FigureOutTalkPageURL())
                    return false;
            }

            // uiprop=hasmsg makes the server add a messages attribute to userinfo when there are
            // unread talk-page messages.
            message = "GET " + apipath.Trim() + "api.php?action=query&meta=userinfo&uiprop=hasmsg&format=xml HTTP/1.0\r\n" + "Accept:text/xml\r\nAccept-Charset: utf-8\r\n" + "Host:" + server.Trim() + "\r\nUser-agent: WikiBiff\r\nConnection: close\r\n" + "Cookie: " + string.Join("; ", cks) + "\r\n\r\n";

            tcpresponse = WebRequest(message);
            if (DidError(tcpresponse))
            {
                lastStatus = "Could not connect to server '" + server + "' to check for new messages";
                return false;
            }

            response = tcpresponse.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
            if (response.Length < 2)
            {
                lastStatus = "Response from server not understood while checking for new messages";
                return false;
            }

            try
            {
                rdr = XmlReader.Create(new System.IO.StringReader(response[1]));
            }
            catch
            {
                lastStatus = "Response from server not understood while checking for new messages";
                return false;
            }

            if (rdr.ReadToFollowing("userinfo"))
            {
                if (rdr.MoveToAttribute("name"))
                {
                    // The first character of both names is upper-cased before comparing, so
                    // "example" matches "Example". A mismatch means the server no longer sees this
                    // session as the user, so the method logs in again and reports no messages
                    // this time.
                    if (!(rdr.Value.Substring(0, 1).ToUpper() + rdr.Value.Substring(1)).Equals(username.Substring(0, 1).ToUpper() + username.Substring(1), StringComparison.InvariantCulture))
                    {
                        AttemptLogin();
                        lastStatus = "Logged out, will check again on next attempt";
                        return false;
                    }
                }

                rdr.MoveToElement();

                // Only the presence of the attribute is used, not its value.
                if (rdr.MoveToAttribute("messages"))
                {
                    rdr.Close();
                    lastStatus = "New messages waiting";
                    return true;
                }
            }

            rdr.Close();

            lastStatus = "No new messages";
            return false;
        }

        /// <summary>
        /// Requests the talk page with the session cookies so that the server marks the messages as
        /// read. The reply is discarded and lastStatus is set even if the request failed;
        /// talkPageUrl has to be set first.
        /// </summary>
        public void ClearNewMessages()
        {
            string message;

            message = "GET " + talkPageUrl + " HTTP/1.1\r\nAccept: text/xml\r\nAccept-Charset: utf-8\r\n" + "Host: " + server.Trim() + "\r\nUser-agent: WikiBiff\r\nConnection: close\r\n" + "Cookie: " + string.Join("; ", cks) + "\r\n\r\n";

            WebRequest(message);
            lastStatus = "No new messages";

        }

        /// <summary>
        /// Returns the edits to watched pages made after lastTime by anyone other than this user,
        /// or null when there are none or anything fails; lastWlStatus describes the outcome. Login
        /// failures from CheckLogin are reported through lastStatus, not lastWlStatus.
        /// </summary>
        public WatchlistResult[] CheckWatchlist()
        {
            string message, tcpresponse;
            string user, title, revid;
            string[] show, response;

            XmlReader rdr;

            WatchlistResult[] result;
            DateTime timestamp;

            // Error checking config data
            if (username == null || username.Trim().Length == 0)
            {
                lastWlStatus = "Username not specified";
                return null;
            }
            if (password == null || password.Trim().Length == 0)
            {
                lastWlStatus = "Password not specified";
                return null;
            }
            if (!watchWatchlist)
            {
                lastWlStatus = "Watchlist checking disabled";
                return null;
            }
            if (server == null || server.Trim().Length == 0)
            {
                lastWlStatus = "Server address missing";
                return null;
            }
            if (apipath == null || apipath.Trim().Length == 0)
            {
                lastWlStatus = "Script directory path missing";
                return null;
            }

            // Make sure we're logged in
            if (!CheckLogin())
                return null;

            // Construct message
            message = "GET " + apipath.Trim() + "api.php?action=query&list=watchlist&format=xml&wlallrev&wlprop=user|ids|title|timestamp&wllimit=500";
            // With minor and nobot set, for example, this adds "&wlshow=minor|!bot"; with none of
            // the six flags set, no wlshow parameter is sent and all edits are listed.
            if (minor || nominor || bot || nobot || anon || noanon)
            {
                show = new string[0];
                if (minor)
                {
                    Array.Resize<string>(ref show, show.Length + 1);
                    show[show.Length - 1] = "minor";
                }
                else if (nominor)
                {
                    Array.Resize<string>(ref show, show.Length + 1);
                    show[show.Length - 1] = "!minor";
                }
                if (bot)
                {
                    Array.Resize<string>(ref show, show.Length + 1);
                    show[show.Length - 1] = "bot";
                }
                else if (nobot)
                {
                    Array.Resize<string>(ref show, show.Length + 1);
                    show[show.Length - 1] = "!bot";
                }
                if (anon)
                {
                    Array.Resize<string>(ref show, show.Length + 1);
                    show[show.Length - 1] = "anon";
                }
                else if (noanon)
                {
                    Array.Resize<string>(ref show, show.Length + 1);
                    show[show.Length - 1] = "!anon";
                }
                message += "&wlshow=" + string.Join("|", show);
            }
            // wlend stops the listing one second after lastTime, so an edit stamped exactly at
            // lastTime is not returned again; lastTime is UTC, matching the "Z" suffix.
            message += "&wlend=" + lastTime.AddSeconds(1).ToString("s") + "Z HTTP/1.0\r\nAccept: text/xml\r\nAccept-Charset: utf-8\r\n" + "Host: " + server.Trim() + "\r\nUser-agent: WikiBiff\r\nConnection: close\r\n" + "Cookie: " + string.Join("; ", cks) + "\r\n\r\n";

            tcpresponse = WebRequest(message);
            if (DidError(tcpresponse))
            {
                lastWlStatus = "Could not connect to server '" + server + "' to check watchlist status";
                return null;
            }
            response = tcpresponse.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
            if (response.Length < 2)
            {
                lastWlStatus = "Response from server not understood while checking watchlist status";
                return null;
            }

            try
            {
                rdr = XmlReader.Create(new System.IO.StringReader(response[1]));
            }
            catch
            {
                lastWlStatus = "Response from server not understood while checking watchlist status";
                return null;
            }



            // This scan consumes the reader, so a fresh one is created below to read the items.
            if (rdr.ReadToFollowing("error"))
            {
                if (rdr.MoveToAttribute("code"))
                {
                    if (rdr.Value.Equals("wlnotloggedin") || rdr.Value.Equals("notloggedin"))
                    {
                        // The re-login result is ignored; the next call retries with whatever
                        // session it produced.
                        AttemptLogin();
                        lastWlStatus = "Logged out, will check again on next attempt";
                    }
                    else
                    {
                        lastWlStatus = "Error code \"" + rdr.Value + "\" returned by server, see http://www.mediawiki.org/wiki/API:Query_-_Lists for more details";
                    }
                }
                else
                {
                    lastWlStatus = "Unrecognized error returned from server";
                }
                rdr.Close();
                return null;
            }
            rdr.Close();
            rdr = XmlReader.Create(new System.IO.StringReader(response[1]));

            // No item elements means no edits in the window; null is returned, as in the error
            // cases.
            if (!rdr.ReadToFollowing("item"))
            {
                lastWlStatus = "No changes to pages on watchlist";
                return null;
            }

            result = new WatchlistResult[0];

            do
            {
                // Each attribute read returns to the element first, since MoveToAttribute is
                // relative to the current element.
                rdr.MoveToAttribute("revid");
                revid = rdr.Value;
                rdr.MoveToElement();
                rdr.MoveToAttribute("title");
                title = rdr.Value;
                rdr.MoveToElement();
                rdr.MoveToAttribute("user");
                user = rdr.Value;
                rdr.MoveToElement();
                rdr.MoveToAttribute("timestamp");
                timestamp = DateTime.Parse(rdr.Value);

                // Edits by this account are skipped; the username's first character is upper-cased
                // to match the form the server reports, and the comparison is case-sensitive.
                if (!user.Equals(username.Substring(0, 1).ToUpper() + username.Substring(1)))
                {
                    Array.Resize<WatchlistResult>(ref result, result.Length + 1);
                    result[result.Length - 1].title = title;
                    // Builds a diff link against the previous revision, e.g. revid 1234 gives
                    // "...index.php?diff=prev&oldid=1234".
                    result[result.Length - 1].url = "http://" + server + apipath + "index.php?diff=prev&oldid=" + revid;
                    result[result.Length - 1].timestamp = timestamp.ToUniversalTime();
                }
            } while (rdr.ReadToFollowing("item"));

            rdr.Close();


            // If every edit was the user's own, null is returned and lastWlStatus is left
            // unchanged.
            if (result.Length == 0)
                return null;

            lastWlStatus = result.Length == 1 ? "1 new edit on watchlist" : result.Length.ToString() + " new edits on watchlist";
            return result;
        }
    }

}
