/*
 * Shared string, parsing and exception helpers. A static constructor reads the user's regional
 * positive and negative signs from the registry once, through GetRegistryValue, and ParseInt
 * rewrites its input with them before calling int.Parse. The other methods stand alone: they clean
 * text of control characters and line breaks, parse compact date-time strings, hash and URL-encode
 * strings, copy streams, read registry values, and turn exception chains into messages or search
 * them for a given type. Parse failures are logged and rethrown rather than swallowed.
 */
using System;
using System.Text;
using System.Collections.Generic;
using log4net;
using Microsoft.Win32;
using Google.Apis.Auth.OAuth2.Responses;
using System.Net;
using System.Globalization;
using System.Security.Cryptography;
using System.IO;
using System.Web;

namespace ZalreTra.Utils
{
    public static class StringUtils
    {
        static readonly ILog _log = LogManager.GetLogger(typeof(StringUtils));

        static private string _plusSign;
        static private string _minusSign;
        /// <summary>
        /// Tried in order by ParseExact: date only, date and time, date and time with a trailing Z,
        /// and date with hour only.
        /// </summary>
        static string[] _dateTimeFormats = new[] { "yyyyMMdd", "yyyyMMddTHHmmss", "yyyyMMddTHHmmssZ", "yyyyMMddTHH" };

        static StringUtils()
        {
            try
            {
                // If reading the registry throws, the warning is logged and any sign not yet
                // assigned stays null; ParseInt treats a null or empty plus sign as none.
                _plusSign = GetRegValue(@"HKEY_CURRENT_USER\Control Panel\International", "sPositiveSign") ?? "";
                _minusSign = GetRegValue(@"HKEY_CURRENT_USER\Control Panel\International", "sNegativeSign") ?? "-";
            }
            catch (Exception ex)
            {
                _log.WarnFormat("Error in StringUtils.ctr: {0}", ex);
            }
        }

        /// <summary>
        /// Applies the single-string overload to each element, keeping order; a null list gives
        /// null, and null elements come back null.
        /// </summary>
        public static List<string> FixStringBeforeGoogle(List<string> inpStr, string toString)
        {
            if (inpStr == null)
                return null;

            List<string> ret = new List<string>();

            for (int i = 0; i < inpStr.Count; i++)
                ret.Add(FixStringBeforeGoogle(inpStr[i], toString));

            return ret;
        }

        public static string FixStringBeforeGoogle(string inpStr, string toString)
        {
            // Null or empty input is returned as is.
            if (String.IsNullOrEmpty(inpStr))
                return inpStr;

            // Each listed character is replaced everywhere, most by toString and two by the fixed
            // replacement beside them; the table is rebuilt on every call.
            Dictionary<string, string> BIN_CHARS = new Dictionary<string, string>()
            {
                {"\x01", toString },
                {"\x02", toString },
                {"\x04", toString },
                {"\x07", toString },
                {"\x10", toString },
                {"\x0C", toString },
                {"\x15", toString },
                {"\x17", toString },
                {"\x19", toString },
                {"\x1B", toString },
                {"\x1C", toString },
                {"\x1D", toString },
                {"\x1E", toString },
                {"\x1F", toString },
                {"\x92", "'" },
                {"\x000B", "\t" },
            };
            string ret = inpStr;

            foreach (KeyValuePair<string, string> pair in BIN_CHARS)
            {
                if (ret.Contains(pair.Key))
                    ret = ret.Replace(pair.Key, pair.Value);
            }

            // Leading and trailing CR and LF are then cut. Example: "\r\nab\n" has its first
            // non-break at 2, so pos1 = 2 gives "ab\n"; the backward scan then finds 'b' at 1, so
            // pos2 = 1 and the result is "ab".
            int pos1 = 0;
            int pos2 = ret.Length - 1;

            for (int i = 0; i < ret.Length; i++)
            {
                string s = ret.Substring(i, 1);
                if (s != "\n" && s != "\r")
                {
                    pos1 = i;
                    break;
                }
            }
            if (pos1 > 0)
                ret = ret.Substring(pos1);

            // The backward scan stops before index 0, and pos2 keeps its value from before the
            // leading cut when nothing is found, so an input made only of line breaks passes both
            // scans unchanged.
            for (int i = ret.Length - 1; i > 0; i--)
            {
                string s = ret.Substring(i, 1);
                if (s != "\n" && s != "\r")
                {
                    pos2 = i;
                    break;
                }
            }
            if (pos2 < ret.Length - 1)
                ret = ret.Substring(0, pos2+1);

            return ret;
        }

        /// <summary>
        /// Normalizes line breaks and removes leading and trailing new lines.
        /// </summary>
        public static string TransString(string initInpStr)
        {
            // strHist collects step markers so that, if any step throws, the warning shows how far
            // processing got.
            string strHist = "";
            string inpStr = initInpStr;
            try
            {
                // Null and empty both give an empty string, never null.
                if (string.IsNullOrEmpty(inpStr))
                    return String.Empty;

                strHist += "#1";
                // CRLF pairs become LF first, so the trims below only look for LF; a lone CR is
                // left in place.
                inpStr = inpStr.Replace("\r\n", "\n");

                strHist += "#2";
                for (; inpStr.Length > 0 && inpStr.Substring(0, 1) == "\n"; inpStr = inpStr.Substring(1))
                {
                    strHist += "#3";
                }
                strHist += "#4";

                for (; inpStr.Length > 0 && inpStr.Substring(inpStr.Length - 1) == "\n"; inpStr = inpStr.Substring(0, inpStr.Length - 1))
                {
                    strHist += "#5";
                }
                strHist += "#6";

                return inpStr;
            }
            catch
            {
                _log.WarnFormat("TransString. inpStr: {0} \n {1}", initInpStr, strHist);
                return initInpStr;
            }
        }

        /// <summary>
        /// Computes MD5 hash of string
        /// </summary>
        internal static string GetHashStr(string str, bool ignoreCase)
        {
            // Lowercasing, when asked, happens before UTF-8 encoding, so strings that differ only
            // in case hash the same.
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(ignoreCase ? str.ToLower() : str));
            string strRes = string.Empty;
            for (int i = 0; i < hash.Length; ++i)
                strRes += hash[i].ToString("X");
            return strRes;
        }

        public static void SortStringDictionaryByKey(Dictionary<string, string> initDict)
        {
            // Entries are copied out, sorted, and re-added to the same dictionary, so callers keep
            // their reference.
            List<KeyValuePair<string, string>> lst = new List<KeyValuePair<string, string>>(initDict);

            lst.Sort(delegate(KeyValuePair<string, string> v1, KeyValuePair<string, string> v2)
            {
                // A blank key compares equal to anything, so blank keys don't take part in the
                // ordering; other keys use culture-aware string comparison.
                if (String.IsNullOrWhiteSpace(v1.Key) || String.IsNullOrWhiteSpace(v2.Key))
                    return 0;
                return v1.Key.CompareTo(v2.Key);
            });

            initDict.Clear();
            foreach (var pair in lst)
                initDict.Add(pair.Key, pair.Value);
        }

        private static string GetRegValue(string branch, string key)
        {
            // A null default means a missing value gives null, which the static constructor
            // replaces with its fallback.
            return (string)GetRegistryValue(branch, key, null);
        }

        public static int ParseInt(string strValPar)
        {
            try
            {
                // Empty input throws so that it goes through the same log-and-rethrow path as a
                // parse failure.
                if (string.IsNullOrEmpty(strValPar))
                    throw new Exception("Input string to parse is empty");

                string strVal = strValPar.Trim();
                // The sign is swapped for the user's regional one. Example: with a regional minus
                // of "-" and no plus sign, " -42 " is trimmed to "-42" and parsed unchanged; with
                // a plus sign of "+", "42" becomes "+42".
                if (strVal.StartsWith("-"))
                {
                    if (_minusSign != "-")
                        strVal = _minusSign + strVal.Substring(1);
                }
                else
                {
                    if (!string.IsNullOrEmpty(_plusSign))
                        strVal = _plusSign + strVal;
                }
                return int.Parse(strVal);
            }
            catch (Exception)
            {
                _log.DebugFormat("Input string for ParseInt: {0}, Plus: {1}, Minus: {2}", strValPar, _plusSign, _minusSign);
                throw;
            }
        }

        public static DateTime ParseDateTime(string strDate)
        {
            // A trailing Z in either case makes the parsed value adjusted to UTC; otherwise no
            // adjustment is made. A null strDate throws here, before the try, so it is not logged.
            DateTimeStyles dateTimeStyles = strDate.EndsWith("Z", StringComparison.InvariantCultureIgnoreCase) ? DateTimeStyles.AdjustToUniversal : DateTimeStyles.None;
            try
            {
                // A null provider uses the current culture's format information.
                return DateTime.ParseExact(strDate, _dateTimeFormats, null, dateTimeStyles);
            }
            catch (Exception)
            {
                _log.WarnFormat("Can't parse datetime: {0}", strDate);
                throw;
            }
        }

       /// <summary>
        /// Copy the input stream to an output stream
        /// </summary>
        public static MemoryStream CopyStream(Stream input)
        {
            var outStream = new MemoryStream();

            // Reads 32 KB chunks until Read returns zero; the input stream is neither rewound nor
            // closed.
            var buffer = new byte[32768];
            while (true)
            {
                var read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    break;
                }
                outStream.Write(buffer, 0, read);
            }
            // Rewound so the caller can read the copy from the start; the caller owns and disposes
            // it.
            outStream.Position = 0;
            
            return outStream;
        }

        public static string FullTrim(string str, bool trimNewLines)
        {
            if (String.IsNullOrEmpty(str))
                return str;

            StringBuilder sb = new StringBuilder();

            // spaceMet records whether the previous character was a space, so only the first space
            // of a run is kept.
            bool spaceMet = false;

            for (int i = 0; i < str.Length; i++)
            {
                string s = str.Substring(i, 1);
                bool isSpace = s.Equals(" ");

                // CR, LF and tab are dropped outright and reset spaceMet, so spaces on both sides
                // of a line break both survive: "a  \r\n b" gives "a", one space, then another
                // space after the break, "a  b".
                if (!((spaceMet && isSpace) || s == "\r" || s == "\n" || s == "\t"))
                    sb.Append(s); // skip duplicate spaces and line breaks

                spaceMet = isSpace;
            }
            return sb.ToString();
        }

        public static string GetInnerException(Exception ex)
        {
            return GetInnerException(ex, 1);
        }

        private static string GetInnerException(Exception ex, int level)
        {
            // Recursion stops when there is no inner exception or past level 10, so at most ten
            // inner messages are nested. Example: two inner levels give " (Inner_1: m1 (Inner_2:
            // m2))".
            if (ex.InnerException == null || level > 10)
                return "";
            return string.Format(" (Inner_{0}: {1}{2})", level, ex.InnerException.Message, GetInnerException(ex.InnerException, level + 1));
        }

        /// <summary>
        /// Gets a exception message, including all inners
        /// </summary>
        private static string GetExceptionWithInners(Exception exception)
        {
            // An AggregateException's own message is left out and only its InnerException chain is
            // used.
            return ((exception is AggregateException) ? "" : exception.Message) + GetExceptionWithInners(exception.InnerException, 1);
        }
        
        /// <summary>
        /// Gets a exception message, including all inners
        /// </summary>
        private static string GetExceptionWithInners(Exception exception, int level)
        {
            // Starting from level 1, levels 1 to 4 are written, so at most four inner messages
            // follow the outer one, each prefixed by " --> ".
            if (exception == null || level >= 5)
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            if (level > 0)
                sb.Append(" --> ");

            sb.Append(exception.Message);

            sb.Append(GetExceptionWithInners(exception.InnerException, level + 1));

            return sb.ToString();
        }

        /// <summary>
        /// Gets a exception message, trying to handle different OAuth2 exceptions.
        /// </summary>
        public static string GetExceptionMessage(Exception ex)
        {
            string msg = ex.Message;

            // Only the exception itself and its direct inner exception are checked for an OAuth
            // token error.
            var tre = ex as TokenResponseException ?? ex.InnerException as TokenResponseException;

            if (tre != null)
            {
                // The OAuth error code replaces the message; "access_denied" is reworded and any
                // description is appended in parentheses.
                msg = tre.Error.Error;

                if (msg == "access_denied")
                    msg = "Access denied";

                if (!string.IsNullOrEmpty(tre.Error.ErrorDescription))
                    msg = msg + " (" + tre.Error.ErrorDescription + ")";
            }
            else
                msg = GetExceptionWithInners(ex);

            // An AggregateException is unwrapped one level so a WebException inside it is still
            // found.
            Exception ex2 = ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex;

            if (ex2 is WebException)
            {
                var we = (WebException) ex2;
                // For HTTP responses the status description is added to the message, while the
                // headers are only logged, as "name: [value]" pairs separated by "; ".
                if (we.Response != null && we.Response is HttpWebResponse)
                {
                    msg += string.Format(" ({0})", ((HttpWebResponse) (we.Response)).StatusDescription);

                    WebHeaderCollection headers = ((HttpWebResponse)(we.Response)).Headers;
                    StringBuilder sb = new StringBuilder();
                    foreach (string header in headers)
                    {
                        if (sb.Length > 0)
                            sb.Append("; ");
                        sb.Append(header + ": [" + headers.Get(header) + "]");
                    }

                    _log.DebugFormat("Returned headers: {0}", sb);
                }
            }

            return msg;
        }
        
        public static string UrlEncode(string str, bool toUpperCase)
        {
            // HttpUtility.UrlEncode writes escapes with lowercase hex digits and spaces as '+'.
            string str2 = System.Web.HttpUtility.UrlEncode(str);

            if (!toUpperCase)
                return str2;

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < str2.Length; i++)
            {
                string s = str2.Substring(i, 1);
                // Each escape is '%' followed by two hex digits, so the three characters are
                // uppercased together and the loop skips past them. Example: "a b/" encodes to
                // "a+b%2f" and returns "a+b%2F".
                if (s == "%")
                {
                    string s2 = str2.Substring(i, 3).ToUpper();
                    sb.Append(s2);
                    i += 2;
                } else
                    sb.Append(s);
            }

            return sb.ToString();
        }

        public static object GetRegistryValue(string keyName, string valueName, object defaultValue)
        {
            // Registry.GetValue returns null when the key doesn't exist and defaultValue when only
            // the value is missing; both end as defaultValue here.
            var ret = Registry.GetValue(keyName, valueName, defaultValue);

            if (ret == null)
                return defaultValue;

            if (!(ret is string))
                return ret;

            // String values are trimmed and cut at the first NUL character; non-string values such
            // as numbers or arrays pass through unchanged.
            string s = ((string) ret).Trim();
            int p = s.IndexOf("\0");
            if (p >= 0)
                s = s.Substring(0, p);

            return s;
        }

        /// <summary>
        /// Finds a exception of specified type. Checks also inner exceptions.
        /// </summary>
        public static T GetException<T>(Exception exception) where T:Exception
        {
            if (exception == null)
                return default(T);

            // The search is depth-first: the exception itself, then its InnerException chain, then
            // each entry of an AggregateException's InnerExceptions; the first match wins, and
            // default(T), which is null, means none was found.
            if (exception as T != null)
                return (T)exception;

            var ex1 = GetException<T>(exception.InnerException);
            if (ex1 != null)
                return ex1;

            var aex = exception as AggregateException;
            if (aex == null)
                return default(T);

            foreach (var ex2a in aex.InnerExceptions)
            {
                var ex2 = GetException<T>(ex2a);
                if (ex2 != null)
                    return ex2;
            }

            return default(T);
        }
    }
}
