using System;
using System.Net;
using System.IO;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using System.Text;
 
namespace LWP
{
    /// <summary>
    /// Emulate browser behaviors in scripts
    /// </summary>
    public class Bot
    {
        #region Fields
        // Does this bot load HTML by HTML content ?
        // If yes, don't do http requests.
        private bool is_last_html_load = false;
        // When is_last_html_load is true, this may have value
        private string url_for_html_load = null;

        /// <summary>
        /// We do not support user to set this,
        /// So use this to sit quiet
        /// </summary>
        private const int MaxConnPerPoint = 1000;

        private string doc_content;
        private HtmlDocument doc_document;
        private HtmlForm[] doc_forms;
        /// <summary>
        /// Most of time, the current form is the first
        /// form parsed, this is Form[0];
        /// However, if user called getFormById, 
        /// this will be the result.
        /// </summary>
        private HtmlForm current_form;

        private string log_fn;

        /// <summary>
        /// Some url may be invalid, so we cannot determine
        /// our current url only by last resp.
        /// </summary>
        private HttpWebResponse last_resp;

        private string user_agent;
        private LwpCookieContainer cookies = null;
        private IWebProxy proxy = null;
        private int timeout = -1;

        /// <summary>
        /// Read only by Get when the response has no known charset; Post does not use it.
        /// </summary>
        public Encoding DefaultEncoding = null;
        #endregion

        #region Properties
        public string Authorization;
        public static bool Verbose;
        public HtmlDocument Document
        {
            get
            {
                ParseForms();
                return doc_document;
            }
        }
        public HtmlForm CurrentForm
        {
            get { return current_form; }
        }
        /// <summary>
        /// Set this will log each GET/POST operation
        /// </summary>
        public string LogFn
        {
            get { return log_fn; }
            set { log_fn = value; }
        }
        public bool IsLastHtmlLoad
        {
            get { return is_last_html_load; }
        }
        public string UrlForHtmlLoad
        {
            get
            {
                // Only valid after LoadHtml.
                if (!IsLastHtmlLoad) throw new ApplicationException();
                return url_for_html_load;
            }
        }
        /// <summary>
        /// Whether the last resp is an redirection or OK
        /// </summary>
        public bool IsSuccess
        {
            get
            {
                if (is_last_html_load) return true;
                // Redirects are already followed, so this is the final status. Error statuses make
                // GetResponse throw before last_resp is set, so they also read false here; 2xx
                // codes other than 200 read false as well.
                return (last_resp != null
                    && (last_resp.StatusCode == HttpStatusCode.OK));
            }
        }
        public Uri CurrentUri
        {
            get
            {
                // After LoadHtml this is the URL given there, possibly null; a relative string
                // makes new Uri throw.
                if (IsLastHtmlLoad)
                    return UrlForHtmlLoad != null ? new Uri(UrlForHtmlLoad) : null;
                return last_resp != null ? last_resp.ResponseUri : null;
            }
        }
        public WebResponse Response
        {
            get { return last_resp; }
        }
        public HttpStatusCode Status
        {
            get
            {
                if (is_last_html_load) return HttpStatusCode.OK;
                // Unused stands for "no response yet".
                if (last_resp == null) return HttpStatusCode.Unused;
                return last_resp.StatusCode;
            }
        }
        public string GetCookie(string url, string name)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            return GetCookie(new Uri(url), name);
        }    
        public string GetCookie(Uri uri, string name)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            name = name.ToLower();
            CookieCollection cs = Cookies.GetCookies(uri);
            foreach (Cookie c in cs)
            {
                // Names match case-insensitively; the first match wins.
                if (c.Name.ToLower() == name.ToLower())
                {
                    return c.Value;
                }
            }
            return null;
        }
        public Uri BaseUri
        {
            get
            {
                Uri ret = CurrentUri;
                ParseForms();
                if (doc_document != null)
                {
                    HtmlNodeCollection bases
                        = doc_document.DocumentNode.SelectNodes("//base");
                    if (bases != null)
                    {
                        string h;
                        foreach (HtmlNode b in bases)
                        {
                            h = b.GetAttributeValue("href", "");
                            if (h != "")
                            {
                                // The first base with a non-empty href wins; a relative href
                                // throws. Without one, this is CurrentUri, possibly null.
                                ret = new Uri(h); break;
                            }
                        }
                    }
                }
                return ret;
            }
        }
        public System.Collections.Generic.ICollection<HtmlForm> Forms
        {
            get
            {
                ParseForms();
                var re = new System.Collections.Generic.List<HtmlForm>();
                if (doc_forms != null)
                {
                    foreach (HtmlForm f in doc_forms)
                    {
                        re.Add(f);
                    }
                }
                return re;
            }
        }
        public string Content // Do not provide setter
        {get { return doc_content;}}

        /// <summary>
        /// An read-write property for user agent.
        /// User can _customize_ it when he requested
        /// </summary>
        public string UserAgent
        {
            get { return user_agent; }
            set 
            { 
                if (value==null) throw new ArgumentNullException("value");
                user_agent=value;
            }
        }

        /// <summary>
        /// Set the user agent by a well-known alias.
        /// </summary>
        /// <param name="alias"></param>
        public void SetUserAgentWithAlias(string alias)
        {
            if (alias == null)
            {
                throw new ArgumentNullException("alias");
            }

            // Exact, case-sensitive match.
            switch (alias)
            {
                case "Windows IE 6":
                    UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
                    break;
                case "Windows Mozilla":
                    UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.0; en-US; rv:1.4b) Gecko/20030516 Mozilla Firebird/0.6";
                    break;
                case "Mac Safari":
                    UserAgent = "Mozilla/5.0 (Macintosh; U; PPC Mac OS X; en-us) AppleWebKit/85 (KHTML, like Gecko) Safari/85";
                    break;
                case "Mac Mozilla":
                    UserAgent = "Mozilla/5.0 (Macintosh; U; PPC Mac OS X Mach-O; en-US; rv:1.4a) Gecko/20030401";
                    break;
                case "Linux Mozilla":
                    UserAgent = "Mozilla/5.0 (X11; U; Linux i686; en-US; rv:1.4) Gecko/20030624";
                    break;
                case "Linux Konqueror":
                    UserAgent = "Mozilla/5.0 (compatible; Konqueror/3; Linux)";
                    break;
                case "Windows Firefox":
                    UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.2; zh-CN; rv:1.9.0.8) Gecko/2009032609 Firefox/3.0.8";
                    break;
                case "Porrow":
                    UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.1.6) Gecko/20091201 Firefox/3.5.6 GTBDFff GTB7.0 (.NET CLR 3.5.30729)";
                    break;
                default:
                    throw new ApplicationException("Unknown alias: " + alias);
            }
        }

        #region Cookie, Proxy, TimeOut
        public LwpCookieContainer Cookies
        {
            get { return cookies; }
            set { cookies=value; }
        }
        public IWebProxy Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }
        /// <summary>
        /// Sets the time-out value in seconds for
        /// GetResponse and GetRequestStream methods. 
        /// Values not greater than 0 (default value: -1) keep
        /// the request's own time-out setting.
        /// </summary>
        public int TimeOut
        {
            get { return timeout; }
            set { timeout = value; }
        }
        #endregion
        #endregion

        #region Methods and Static Methods
        static Bot()
        {
            Verbose = false;
            // HtmlAgilityPack by default treats form as an element whose children are not nested
            // under it; removing the flag makes inputs children of the form node so HtmlForm can
            // find them. The flag table is static, so this applies to every HtmlDocument in the
            // process.
            HtmlNode.ElementsFlags.Remove("form");
            // Process-wide: POST bodies are sent at once instead of waiting for a 100-Continue
            // reply.
            ServicePointManager.Expect100Continue = false;
            // Makes legacy code pages such as gb2312 known to Encoding.GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        public Bot()
        {
            SetUserAgentWithAlias("Windows IE 6");
            cookies = new LwpCookieContainer();
        }
        /// <summary>
        /// Initialize a request with user-agent, referer and
        /// cookies.
        /// </summary>
        /// <param name="request"></param>
        private void InitRequest(HttpWebRequest request)
        {
            // Sets the limit on the per-host service point, shared by all requests to that host.
            request.ServicePoint.ConnectionLimit = MaxConnPerPoint;
            request.UserAgent = UserAgent;
            // Redirects are followed by ProcessResponse instead, so the Set-Cookie headers of
            // every intermediate hop reach our cookie container.
            request.AllowAutoRedirect = false;
            if (Authorization != null)
            {
                // Sent verbatim on every request, redirect hops included, until removed on a
                // cross-origin hop.
                request.Headers.Add("Authorization:" + Authorization);
            }

            if (TimeOut > 0)
            {
                // Seconds to milliseconds.
                request.Timeout = TimeOut * 1000;
            }

            if (Proxy != null)
            {
                request.Proxy = Proxy;
            }

            Uri current_uri = CurrentUri;
            if (current_uri != null)
            {
                try
                {
                    request.Referer = current_uri.ToString();
                }
                catch (Exception) { }
            }

            if (Cookies != null)
            {
                string c = Cookies.GetCookieHeader(request.RequestUri);
                c = c.Trim();
                // A blank header is skipped so no empty Cookie line is sent.
                if (c.Length > 0)
                {
                    request.Headers.Add("Cookie: " + Cookies.GetCookieHeader(request.RequestUri));
                }
            }
        }
        /// <summary>
        /// Process a response.
        /// Cookies will be set
        /// Cause we want to make the webresponse 
        /// with actual destination, we will call ourselves
        /// again if the response is a redirection.
        /// </summary>
        /// <param name="resp"></param>
        private void ProcessResponse(ref HttpWebResponse resp)
        {
            // With auto-redirect off, ResponseUri is still the requested URI, which becomes the
            // origin for the Authorization check.
            ProcessResponse(ref resp, resp.ResponseUri, 0);
        }
        private void ProcessResponse(ref HttpWebResponse resp, Uri origin, int redirects)
        {
            WebHeaderCollection headers = resp.Headers;
            int len = headers.Count;
            int k = 0;

            // Cookies of this hop are stored before the Location loop below, so the redirected
            // request built by InitRequest already carries them.
            for (k = 0; k < len; k++)
            {
                string name = headers.AllKeys[k];
                if (name.ToLower() == "set-cookie"
                    || name.ToLower() == "set-cookie2")
                {
                    string cn = headers.Get(k);
                    if (Cookies != null) Cookies.SetCookie2(resp.ResponseUri, cn);
                }
            }

            for (k = 0; k < len; k++)
            {
                // Any response with a Location header is followed, whatever its status code, and
                // only the first such header counts.
                string name = headers.AllKeys[k];
                if (name.ToLower() == "location")
                {
                    string value = headers[k];

                    // The Uri there can be relative to the response Uri.
                    Uri next_uri = new Uri(resp.ResponseUri, value);
                    resp.Close();
                    HttpWebRequest next_req = WebRequest.Create(next_uri.ToString())
                                            as HttpWebRequest;
                    // During Get and Post, InvalidOldData has already run, so CurrentUri is null
                    // here and redirect hops carry no Referer.
                    InitRequest(next_req);
                    // redirects counts hops already followed; with the request's default
                    // MaximumAutomaticRedirections of 50, the 51st Location throws before anything
                    // is sent.
                    if (redirects >= next_req.MaximumAutomaticRedirections)
                    {
                        throw new WebException("Too many automatic redirections were attempted.",
                            WebExceptionStatus.ProtocolError);
                    }
                    if (origin == null
                        || Uri.Compare(next_uri, origin, UriComponents.SchemeAndServer,
                            UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        next_req.Headers.Remove(HttpRequestHeader.Authorization);
                    }
                    resp = next_req.GetResponse() as HttpWebResponse;
                    // The ref parameter is replaced by each hop's response, so the caller ends
                    // with the final destination; each hop's own response is closed above.
                    ProcessResponse(ref resp, origin, redirects + 1);

                    return;
                }
            }
        }
        /// <summary>
        /// Clone a Bot Instance will also clone
        /// its user-agent,cookies,proxy settings.
        /// </summary>
        /// <returns></returns>
        public Bot Clone()
        {
            Bot re = new Bot();
            re.user_agent = this.user_agent;
            re.proxy = this.proxy;
            // The container is shared, not copied, so both bots see each other's cookies.
            // Authorization, TimeOut, DefaultEncoding and LogFn are not carried over.
            re.cookies = this.cookies;

            return re;
        }
        public HtmlForm GetFormById(string id)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            ParseForms();
            if (doc_forms != null)
            {
                for (int k = 0, len = doc_forms.Length; k < len; k++)
                {
                    HtmlForm form = doc_forms[k];
                    if (form.Id == id)
                    {
                        current_form = form;
                        return form;
                    }
                }
            }
            // A miss also clears CurrentForm.
            current_form = null;
            return null;
        }
        public HtmlForm GetFormByName(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            ParseForms();
            if (doc_forms != null)
            {
                for (int k = 0, len = doc_forms.Length; k < len; k++)
                {
                    HtmlForm form = doc_forms[k];
                    if (form.Name == name)
                    {
                        current_form = form;
                        return form;
                    }
                }
            }
            current_form = null;
            return null;
        }

        /// <summary>
        /// The returned forms is in order of the appearance
        /// in HTML. User can use that as index.
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public HtmlForm GetFormByOrder(int order)
        {
            ParseForms();
            if (doc_forms != null)
            {
                if (order >= 0 && order < doc_forms.Length)
                {
                    current_form = doc_forms[order];
                    return doc_forms[order]; // In any case
                }
            }

            current_form = null;
            return null;
        }

        public HtmlForm GetFormByNameRegex(Regex re)
        {
            if (re == null)
            {
                throw new ArgumentNullException("re");
            }

            ParseForms();
            if (doc_forms != null)
            {
                foreach (HtmlForm form in doc_forms)
                {
                    string name = form.Name;
                    // Unnamed forms never match.
                    if (name == null) continue;

                    if (re.IsMatch(name))
                    {
                        current_form = form;
                        return form;
                    }
                }
            }
            current_form = null;
            return null;
        }

        /// <summary>
        /// Google is a nice site because it seems to be strictly validated,
        /// and hence it is supported naturally. Just do some minor hacks here
        /// to make this work.
        /// Who else? Maybe MSN china(www.live.com).
        /// </summary>
        public void HackGoogle()
        {
            if (doc_content == null) return;
            // Case-sensitive exact prefix only. Must run before the first ParseForms, because the
            // parsed document is cached and is not rebuilt from doc_content.
            if (doc_content.StartsWith("<!doctype html>"))
            {
                doc_content = "<html>"
                            + doc_content.Substring("<!doctype html>".Length);
            }
        }
        /// <summary>
        /// Parses doc_document to be forms.
        /// </summary>
        void ParseForms()
        {
            // The parse is cached until InvalidOldData. If LoadHtml throws, doc_document stays
            // null and parsing is retried on the next access.
            if (doc_document != null) return;
            if (doc_content == null) return;

            doc_document = new HtmlDocument();

            try
            {
                doc_document.LoadHtml(doc_content);
            }
            catch (Exception)
            {
                doc_document = null;
                return;
            }

            HtmlNodeCollection d_forms
                = doc_document.DocumentNode.SelectNodes("//form");
            // With no form elements doc_forms stays null, so every reader checks for null.
            if (d_forms == null) return;

            // Forms keep document order, which GetFormByOrder indexes into.
            doc_forms = new HtmlForm[d_forms.Count];
            int idx = 0;
            foreach (HtmlNode node in d_forms)
            {
                doc_forms[idx++] = new HtmlForm(node, this);
            }
        }
        /// <summary>
        /// The document fields need to be invalid too.
        /// </summary>
        public void InvalidOldData()
        {
            is_last_html_load = false;
            url_for_html_load = null;

            doc_content = null;
            doc_document = null;
            doc_forms = null;
            current_form = null;

            last_resp = null;
        }
        /// <summary>
        /// 使用Get方法请求指定URL的内容
        /// Use Get method for bot
        /// </summary>
        /// <param name="url">URL</param>
        public void Get(string url)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }
            Get(new Uri(url));
        }
        /// <summary>
        /// Use Get method for bot
        /// </summary>
        /// <param name="uri"></param>
        public void Get(Uri uri)
        {
            // Taken before validation; the finally block logs failed and rejected calls too.
            DateTime start_at = DateTime.Now;
            try
            {
                if (uri == null)
                {
                    throw new ArgumentNullException("uri");
                }
                if (uri.Scheme != Uri.UriSchemeHttp
                        && uri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new ApplicationException("Unknown scheme of uri: " + uri);
                }

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                InitRequest(req);
                // Must stay after InitRequest: InitRequest reads CurrentUri for the Referer, and
                // InvalidOldData clears last_resp, which makes CurrentUri null. If the request
                // then throws, the old page is already gone.
                InvalidOldData();

                HttpWebResponse resp = req.GetResponse() as HttpWebResponse;
                ProcessResponse(ref resp);
                StreamReader reader = null;
                // The name comes from the charset in Content-Type; without it, or with a name that
                // is not known, DefaultEncoding is used, else StreamReader's UTF-8 default with
                // byte-order-mark detection.
                Encoding e = null;
                Match m = Regex.Match(resp.ContentType, @"\scharset=([^;\s]+)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    try { e = Encoding.GetEncoding(m.Groups[1].Value); }
                    catch (Exception) { }
                }
                if (e != null)
                {
                    reader = new StreamReader(resp.GetResponseStream(), e);
                }
                else
                {
                    if (DefaultEncoding != null)
                    {
                        reader = new StreamReader(resp.GetResponseStream(), DefaultEncoding);
                    }
                    else
                    {
                        reader = new StreamReader(resp.GetResponseStream());
                    }
                }

                string content = reader.ReadToEnd();
                reader.Close();
                doc_content = content;
                last_resp = resp;
            }
            finally
            {
                DoLog(uri, "GET", start_at, DateTime.Now);
            }
        }
        public void LoadHtml(string content, string url)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            InvalidOldData();
            doc_content = content;
            // No request is made; IsSuccess is true and Status is OK until the next Get or Post.
            is_last_html_load = true;
            url_for_html_load = url;
        }
        public void LoadHtml(string content)
        {
            LoadHtml(content, null);
        }
        /// <summary>
        /// Use Get method to download raw bytes
        /// </summary>
        /// <param name="url">URL in string</param>
        /// <param name="size">How many data to download</param>
        /// <returns></returns>
        public byte[] GetRawBytes(string url, int size)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }
            return GetRawBytes(new Uri(url), size);
        }
        /// <summary>
        /// Use Get method and get raw data
        /// </summary>
        /// <param name="uri">URL data source</param>
        /// <param name="max_size">max size in bytes</param>
        /// <returns></returns>
        public byte[] GetRawBytes(Uri uri, int max_size)
        {
            DateTime start_at = DateTime.Now;
            HttpWebResponse resp = null;
            try
            {
                if (uri == null)
                {
                    throw new ArgumentNullException("uri");
                }
                if (uri.Scheme != Uri.UriSchemeHttp
                        && uri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new ApplicationException("Unknown scheme of uri: " + uri);
                }

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                // No InvalidOldData here: the loaded page, forms and CurrentUri stay as they were,
                // and the current page is sent as Referer.
                InitRequest(req);

                resp = req.GetResponse() as HttpWebResponse;
                ProcessResponse(ref resp);
                Stream stream = resp.GetResponseStream();

                MemoryStream ret = new MemoryStream();
                byte[] buf = new byte[1024];

                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    ret.Write(buf, 0, n);
                    // The limit is checked after each write, so the result can exceed max_size by
                    // up to 1024 bytes, e.g. max_size 1000 with a first 1024-byte read returns
                    // 1024 bytes; max_size 0 returns the first chunk.
                    if (ret.Length > max_size)
                    {
                        break; // Exceed the limit.
                    }
                }

                return ret.ToArray();
            }
            finally
            {
                if (resp != null) resp.Close();
                DoLog(uri, "GET", start_at, DateTime.Now);
            }
        }
        private static string UrlEncodeHelper(int x)
        {
            if (x < 0 || x > 15)
            {
                throw new ArgumentException("Argument out of range", "x");
            }

            // Maps 0-15 to one uppercase hex digit.
            if (x < 10) return x.ToString();
            string[] m = new string[6]{
                "A", "B", "C", "D", "E", "F"
            };
                return m[x - 10];
        }
        public static string UrlEncode(string v)
        {
            if (v == null)
            {
                throw new ArgumentNullException("v");
            }

            string re = "";
            foreach (char c in v)
            {
                // Each char is encoded alone, so a character outside the Basic Multilingual Plane
                // is split into surrogates and does not come out as its 4-byte UTF-8 form.
                byte[] bys = Encoding.UTF8.GetBytes(c.ToString());
                // Only A-Z, a-z, 0-9, '_' and '.' pass through; space becomes '+'; every other
                // UTF-8 byte becomes %XX, e.g. "é" gives "%C3%A9" and "-" gives "%2D".
                if (bys.Length == 1 && (
                        (bys[0] >= 'A' && bys[0] <= 'Z')
                     || (bys[0] >= 'a' && bys[0] <= 'z')
                     || (bys[0] >= '0' && bys[0] <= '9')
                     || (bys[0] == '_' || bys[0] == '.'))
                        )
                {
                    re += c.ToString();
                }
                else if (bys.Length == 1 && bys[0] == ' ')
                {
                    re += "+";
                }
                else
                {
                    foreach (byte ci in bys)
                    {
                        re += "%";
                        // e.g. byte 0xC3 (195): 195 / 16 = 12 gives "C", 195 % 16 = 3 gives "3".
                        int high = ci / 16;
                        int low = ci % 16;
                        re += UrlEncodeHelper(high) + UrlEncodeHelper(low);
                    }
                }
            }
            return re;
        }
        /// <summary>
        /// Use Post method to request URL
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="fields"></param>
        public void Post(Uri uri
            , System.Collections.Generic.IList<HtmlPostField> fields)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            if (fields == null)
            {
                throw new ArgumentNullException("fields");
            }

            Post(uri, fields, null);
        }
        /// <summary>
        /// Use Post method to request URL,
        /// Can be customized encoding type
        /// Encoding Types: json, multipart/form-data
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="fields"></param>
        /// <param name="enctype"></param>
        public void Post(Uri uri
              , System.Collections.Generic.IList<HtmlPostField> fields, string enctype)
        {
            DateTime start_at = DateTime.Now;
            try
            {
                if (uri == null)
                {
                    throw new ArgumentNullException("uri");
                }
                if (fields == null)
                {
                    throw new ArgumentNullException("fields");
                }
                if (uri.Scheme != Uri.UriSchemeHttp
                        && uri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new ApplicationException("Unknown scheme of uri: " + uri);
                }
                // enctype is case-insensitive; null means application/x-www-form-urlencoded.
                if (enctype != null
                        && enctype.ToLower() != "multipart/form-data"
                         && enctype.ToLower() != "json")
                {
                    throw new ApplicationException("Unknown enctype: " + enctype);
                }

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                InitRequest(req);
                // Same order as in Get: the Referer is taken before the old page data is cleared.
                InvalidOldData();

                req.Method = "POST";

                if (enctype == null)
                {
                    req.ContentType = "application/x-www-form-urlencoded";
                    string cont = "";
                    foreach (HtmlPostField f in fields)
                    {
                        cont += UrlEncode(f.Name) + "=" + UrlEncode(f.Value) + "&";
                    }
                    if (cont.EndsWith("&")) cont = cont.Substring(0, cont.Length - 1);

                    // UrlEncode output is pure ASCII, so this conversion loses nothing.
                    byte[] cnt = Encoding.ASCII.GetBytes(cont);
                    req.ContentLength = cnt.Length;

                    Stream stream = req.GetRequestStream();
                    stream.Write(cnt, 0, cnt.Length);
                    stream.Close();
                }
                else if (enctype.ToLower() == "json")
                {
                    req.ContentType = "application/json; charset=utf-8";
                    // Only the first field's value is sent and its name is ignored; an empty list
                    // throws.
                    string cont = fields[0].Value;

                    byte[] cnt = Encoding.UTF8.GetBytes(cont);
                    req.ContentLength = cnt.Length;

                    Stream stream = req.GetRequestStream();
                    stream.Write(cnt, 0, cnt.Length);
                    stream.Close();
                }
                else
                {
                    // Tick-based boundary; parts are not checked for it.
                    string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
                    req.ContentType = "multipart/form-data; boundary=" + boundary;

                    MemoryStream ms = new MemoryStream();
                    foreach (HtmlPostField f in fields)
                    {
                        // A file field with no path, as in an unfilled file input, is left out
                        // entirely.
                        if (f.IsFile && f.Value == string.Empty) continue; // ignore it

                        StringBuilder sb = new StringBuilder();
                        sb.Append("--");
                        sb.Append(boundary);
                        sb.Append("\r\n");
                        sb.Append("Content-Disposition: form-data; name=\"");
                        sb.Append(f.Name);
                        sb.Append("\"");
                        if (f.IsFile)
                        {
                            sb.Append(";filename=\"");
                            // Only the file name is sent, not its directory.
                            sb.Append(Path.GetFileName(f.Value));
                            sb.Append("\"");
                        }
                        sb.Append("\r\n");
                        if (f.IsFile) { sb.Append("Content-Type: application/octet-stream\r\n"); }
                        sb.Append("\r\n");
                        byte[] data = Encoding.ASCII.GetBytes(sb.ToString());
                        ms.Write(data, 0, data.Length);

                        if (!f.IsFile)
                        {
                            // Encoding.ASCII turns non-ASCII characters into '?'.
                            data = Encoding.ASCII.GetBytes(f.Value + "\r\n");
                            ms.Write(data, 0, data.Length);
                        }
                        else
                        {
                            try
                            {
                                FileStream fs = new FileStream(f.Value, FileMode.Open);
                                byte[] buf = new byte[fs.Length];
                                fs.Read(buf, 0, (int)(fs.Length));
                                fs.Close();

                                ms.Write(buf, 0, buf.Length);
                                data = Encoding.ASCII.GetBytes("\r\n");
                                ms.Write(data, 0, data.Length);
                            }
                            catch (Exception e)
                            {
                                // Any failure while reading the file is reported with its message
                                // only.
                                throw new ApplicationException("Open file for reading failed: "
                                    + e.Message);
                            }
                        }
                    }//foreach

                    // The closing boundary ends with "--".
                    byte[] q = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
                    ms.Write(q, 0, q.Length);

                    byte[] bufs = ms.ToArray();
                    // HttpWebRequest needs ContentLength before the request stream is opened.
                    req.ContentLength = bufs.Length;
                    Stream stream = req.GetRequestStream();
                    stream.Write(bufs, 0, bufs.Length);
                    stream.Close();
                }

                HttpWebResponse resp = req.GetResponse() as HttpWebResponse;
                ProcessResponse(ref resp);

                StreamReader reader = null;
                string enc_type = resp.ContentEncoding;

                string resp_type = resp.ContentType;
                if (resp_type != null)
                {
                    // A charset in Content-Type overrides Content-Encoding. A whitespace character
                    // must precede it: "text/html; charset=gb2312" gives "gb2312",
                    // "text/html;charset=gb2312" does not match.
                    Match m = Regex.Match(resp_type, @"\scharset=([^;\s]+)", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        enc_type = m.Groups[1].Value;
                    }
                }

                if (enc_type != null) enc_type = enc_type.Trim();
                if (enc_type != null && enc_type.Length > 0)
                {
                    try
                    {
                        Encoding e = Encoding.GetEncoding(enc_type);
                        reader = new StreamReader(resp.GetResponseStream(), e);
                    }
                    catch (Exception)
                    {
                        // An unknown charset name falls back to the reader's default instead of
                        // failing the request.
                        reader = new StreamReader(resp.GetResponseStream());
                    }
                }
                else
                {
                    reader = new StreamReader(resp.GetResponseStream());
                }

                string content = reader.ReadToEnd();
                reader.Close();
                doc_content = content;
                last_resp = resp;
            }
            finally
            {
                DoLog(uri, "POST", start_at, DateTime.Now);
            }
        }
        void DoLog(Uri uri, string method, DateTime start_at, DateTime end_at)
        {
            // A null uri is logged with an empty URL.
            if (uri == null) DoLog("", method, start_at, end_at);
            else DoLog(uri.ToString(), method, start_at, end_at);
        }
        void DoLog(string url, string method, DateTime start_at, DateTime end_at)
        {
            if (log_fn == null) return;

            try
            {
                if (url == null) url = "";
                // FILETIME counts 100 ns ticks, so 1.5 s is 15,000,000 ticks, logged as 1500.
                long interval = end_at.ToFileTimeUtc() - start_at.ToFileTimeUtc();
                interval /= TimeSpan.TicksPerMillisecond; // In milli-seconds

                // One line per request: method, URL and milliseconds, separated by tabs.
                File.AppendAllText(log_fn, method + "\t" + url
                    + "\t" + interval + "\r\n");
            }
            catch { }
        }
        #endregion
    }
}
