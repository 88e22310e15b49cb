/*
 * Two IConfigProvider implementations: one answers every key with null, making ConfigHelper
 * lookups fall back to defaults; the other reads a NameValueCollection, whose indexer returns null
 * for absent keys.
 */
using System;
using System.Collections.Specialized;

namespace WelsaLor.Util
{
    public sealed class NullConfigProvider : IConfigProvider
    {
        public object GetSetting(string s) { return null; }
    }

    public sealed class NameValueCollectionConfigProvider : IConfigProvider
    {
        private readonly NameValueCollection _nvc;
        public NameValueCollectionConfigProvider(NameValueCollection nvc)
        {
            if (nvc == null)
                throw new ArgumentNullException("nvc");

            _nvc = nvc;
        }

        public object GetSetting(string key) { return _nvc[key]; }
    }
}
