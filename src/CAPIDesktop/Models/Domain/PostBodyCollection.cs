/*
 * Collects named fields and serializes them as key=value pairs joined by '&', then wraps that text
 * as UTF-8 HTTP content. Keys are always percent-escaped, while each value is escaped or left as
 * given according to the flag stored with it, so callers can pass values that are already encoded.
 * Fields can be added, overwritten or removed until ToHttpContent or ToString is called, and both
 * read the fields as they are at that moment.
 */
namespace CAPIDesktop.Models.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using CAPIDesktop.Utils;

    public class PostBodyCollection
    {
        /// <summary>
        /// Keyed by field name, so each name appears at most once in the body.
        /// </summary>
        private readonly Dictionary<string, PostBodyValue> postBody;

        public PostBodyCollection()
        {
            this.postBody = new Dictionary<string, PostBodyValue>();
        }

        /// <summary>
        /// A key that already exists keeps its entry but takes both the new value and the new
        /// escape flag, so adding "q" twice leaves one q field with the second call's settings.
        /// </summary>
        public void AddOrUpdate(string key, string value, bool uriEscape = true)
        {
            PostBodyValue item;
            if (this.postBody.ContainsKey(key))
            {
                item = this.postBody[key];
            }
            else
            {
                item = this.postBody[key] = new PostBodyValue();
            }

            item.Value = value;
            item.UriEscape = uriEscape;
        }

        public void Remove(string key)
        {
            this.postBody.Remove(key);
        }

        /// <summary>
        /// The body text is built by ToString and encoded to bytes here, so later changes to the
        /// collection do not alter content already returned.
        /// </summary>
        public HttpContent ToHttpContent()
        {
            return new ByteArrayContent(Encoding.UTF8.GetBytes(this.ToString()))
                       {
                           Headers =
                               {
                                   ContentType = new MediaTypeHeaderValue(
                                       UtilConstants.FormUrlEncodedContentType)
                               }
                       };
        }

        /// <summary>
        /// For example, "a b"="x&amp;y" with escaping and "t"="1%2" without it give
        /// "a%20b=x%26y&amp;t=1%2", with pairs in the dictionary's enumeration order.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (var pair in this.postBody)
            {
                if (builder.Length > 0)
                {
                    builder.Append('&');
                }

                builder.Append(Uri.EscapeDataString(pair.Key));
                builder.Append('=');
                builder.Append(pair.Value.Value);
            }

            return builder.ToString();
        }

        private class PostBodyValue
        {
            private string value;

            public string Value
            {
                get
                {
                    // Escaping happens on read, so the stored value stays raw and the flag can
                    // still change after the value is set.
                    if (this.UriEscape)
                    {
                        return Uri.EscapeDataString(this.value);
                    }

                    return this.value;
                }

                set
                {
                    this.value = value;
                }
            }

            public bool UriEscape { get; set; }
        }
    }
}
