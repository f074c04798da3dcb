/*
 * Pins down the StringUtils helpers with worked inputs: cleaning text before it is sent to Google,
 * normalizing line breaks and spaces, parsing integers and compact date strings, sorting a
 * dictionary, copying a stream, flattening exception messages, URL encoding, and reading the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Google.Apis.Auth.OAuth2.Responses;
using Microsoft.Win32;
using Xunit;
using ZalreTra.Utils;

namespace ZalreTra.Tests
{
    [Collection("Program")]
    public class StringUtilsTests
    {
        [Fact]
        public void FixStringBeforeGoogleReplacesBinaryCharsAndTrimsNewLines()
        {
            Assert.Equal("a_b'c\td", StringUtils.FixStringBeforeGoogle("\r\n\na\u0001b\u0092c\u000Bd\n\r", "_"));
            // The list overload cleans each element, and a null list gives null.
            Assert.Equal(new List<string> { "x", "y" }, StringUtils.FixStringBeforeGoogle(new List<string> { "\nx", "y\u001F" }, ""));
            Assert.Null(StringUtils.FixStringBeforeGoogle((List<string>)null, ""));
        }

        [Fact]
        public void TransStringNormalizesLineBreaks()
        {
            // CRLF becomes LF and the outer line breaks are dropped, so "a\r\nb" becomes "a\nb".
            // Null gives an empty string.
            Assert.Equal("a\nb", StringUtils.TransString("\r\n\na\r\nb\n\r\n"));
            Assert.Equal("", StringUtils.TransString(null));
        }

        [Fact]
        public void FullTrimDropsDuplicateSpacesAndLineBreaks()
        {
            // With true, line breaks and tabs also become single spaces.
            Assert.Equal("a b c", StringUtils.FullTrim("a   b\r\n\t c", true));
        }

        [Fact]
        public void ParseIntTrimsAndRefusesEmpty()
        {
            Assert.Equal(-7, StringUtils.ParseInt(" -7 "));
            // Assert.Throws matches the exact type, so empty input throws a plain Exception.
            Assert.Throws<Exception>(() => StringUtils.ParseInt(""));
        }

        [Fact]
        public void ParseDateTimeReadsGoogleFormats()
        {
            // Only the compact forms are read: date and time with a trailing Z, or date only.
            Assert.Equal(new DateTime(2026, 12, 10, 9, 30, 0, DateTimeKind.Utc), StringUtils.ParseDateTime("20261210T093000Z"));
            Assert.Equal(new DateTime(2026, 12, 10), StringUtils.ParseDateTime("20261210"));
            // The dashed form is rejected.
            Assert.Throws<FormatException>(() => StringUtils.ParseDateTime("2026-12-10"));
        }

        [Fact]
        public void SortStringDictionaryByKeySorts()
        {
            var dict = new Dictionary<string, string> { { "b", "2" }, { "a", "1" } };
            // The dictionary is sorted in place, and the same instance is checked.
            StringUtils.SortStringDictionaryByKey(dict);
            Assert.Equal(new[] { "a", "b" }, dict.Keys);
        }

        [Fact]
        public void CopyStreamCopiesFromTheStart()
        {
            var copy = StringUtils.CopyStream(new MemoryStream(Encoding.UTF8.GetBytes("data")));
            // The copy is rewound to position 0, ready to read.
            Assert.Equal(0, copy.Position);
            Assert.Equal("data", new StreamReader(copy).ReadToEnd());
        }

        [Fact]
        public void ExceptionMessagesIncludeInners()
        {
            var ex = new Exception("a", new Exception("b", new Exception("c")));
            // Each inner exception is numbered and nested inside the parentheses of the one before
            // it; the full message joins all levels with " --> ".
            Assert.Equal(" (Inner_1: b (Inner_2: c))", StringUtils.GetInnerException(ex));
            Assert.Equal("a --> b --> c", StringUtils.GetExceptionMessage(ex));
        }

        [Fact]
        public void ExceptionMessageOfTokenResponse()
        {
            var tre = new TokenResponseException(new TokenErrorResponse { Error = "access_denied", ErrorDescription = "no" });
            // The token error inside the AggregateException is reported as a readable title with
            // its description in parentheses.
            Assert.Equal("Access denied (no)", StringUtils.GetExceptionMessage(new AggregateException(tre)));
        }

        [Fact]
        public void GetExceptionFindsInnerAndAggregated()
        {
            var inner = new InvalidOperationException("x");
            Assert.Same(inner, StringUtils.GetException<InvalidOperationException>(new Exception("a", inner)));
            // Searches the inner exceptions of an AggregateException as well as the InnerException
            // chain; null when there is no match.
            Assert.Same(inner, StringUtils.GetException<InvalidOperationException>(new AggregateException(new Exception("a"), inner)));
            Assert.Null(StringUtils.GetException<InvalidOperationException>(new Exception("a")));
        }

        [Fact]
        public void UrlEncodeUpperCasesEscapes()
        {
            // The flag chooses upper- or lower-case hex in escapes, and a space becomes "+".
            Assert.Equal("a+b%2Fc", StringUtils.UrlEncode("a b/c", true));
            Assert.Equal("a+b%2fc", StringUtils.UrlEncode("a b/c", false));
        }

        [Fact]
        public void GetRegistryValueCutsAtNullAndDefaults()
        {
            const string key = @"HKEY_CURRENT_USER\Software\ZalreTraTests";
            // The stored value has outer spaces and an embedded null; the expected result is cut
            // at the null and trimmed.
            Registry.SetValue(key, "v", " abc\0def ");
            try
            {
                Assert.Equal("abc", StringUtils.GetRegistryValue(key, "v", null));
                Assert.Equal("d", StringUtils.GetRegistryValue(key, "missing", "d"));
            }
            finally
            {
                // Runs even when an assertion fails, so the test key never stays behind in HKCU.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\ZalreTraTests");
            }
        }
    }
}
