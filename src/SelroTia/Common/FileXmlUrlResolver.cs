/*
 * Resolves XML schema references to schema text fetched over HTTP. GetEntity turns the absolute
 * URI into a file name under Common and looks it up in the memory cache through
 * GetXsdByAbsoluteUri. On a miss, DownloadFile fetches the file from the configured WSDL base
 * path. The text is handed back to the XML reader as a stream, and subclasses share the cache and
 * options given to the constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml;
using SelroTia.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using RestSharp;
using StackExchange.Profiling;

namespace SelroTia
{
    public class FileXmlUrlResolver : XmlUrlResolver
    {
        protected readonly IMemoryCache Cache;
        protected readonly IOptions<CacheConfig> CacheConfig; 
        protected readonly IOptions<WsdlConfig> WsdlConfig;

        public FileXmlUrlResolver(IMemoryCache cache, IOptions<CacheConfig> cacheConfig, IOptions<WsdlConfig> wsdlConfig)
        {
            Cache = cache;
            CacheConfig = cacheConfig;
            WsdlConfig = wsdlConfig;
        }

        /// <summary>
        /// Cuts the string at its last '/', dropping the slash and everything after it, so
        /// "a/b/c.xsd" gives "a/b". A string without '/' makes LastIndexOf return -1, and Substring
        /// then throws.
        /// </summary>
        protected string GetParentUriString(string uri)
        {
            return uri.Substring(0, uri.LastIndexOf('/'));
        }

        protected string UrlCombine(string uri, string url2)
        {
            //тут проблема уже возникала, на линуксе и на винде этот сервис работает по разному для Path 
            var result = $"{uri.TrimEnd('/')}/{url2.TrimStart('/')}";
            // обработка случая когда указан префикс ../
            if (result.Contains("/../"))
            {
                // Each segment is paired with a keep flag, and '..' segments start unkept.
                // Scanning right to left, each '..' unkeeps the nearest kept segment before it.
                // For example, "Common/a/../b.xsd" drops a and gives "Common/b.xsd". A '..' with
                // no kept segment before it is simply removed.
                var items = result.Split('/').Select(s => Tuple.Create(s, s != "..")).ToArray();
                for (var i = items.Length - 1; i >= 0; i--)
                {
                    if (items[i].Item1 == "..")
                        for (var j = i - 1; j >= 0; j--)
                            if (items[j].Item2)
                            {
                                items[j] = Tuple.Create(items[j].Item1, false);
                                break;
                            }
                }

                return string.Join("/", items.Where(s => s.Item2).Select(s => s.Item1));
            }

            return result;
        }

        protected virtual string GetXsdByAbsoluteUri(Uri absoluteUri)
        {
            var xsdUrl = UrlCombine("Common", Regex.Replace(absoluteUri.ToString(), "(http://|/|#)", "_").Trim('_'));
            if (Path.GetExtension(xsdUrl) != ".xsd")
            {
                xsdUrl += ".xsd";
            }

            // The cache key is the file name plus ".Xsd". A hit skips the download; a miss
            // downloads the text and keeps it for XsdCacheTimeout.
            var result = Cache.GetOrCreate($"{xsdUrl}.Xsd", entry =>
            {
                entry.AbsoluteExpirationRelativeToNow = CacheConfig.Value.XsdCacheTimeout;
                return DownloadFile(xsdUrl);
            });
            return result;
        }
        
        protected string DownloadFile(string relativeUrl)
        {
            using (MiniProfiler.Current.Step("FileXmlUrlResolver.DownloadFile"))
            {
                var client = new RestClient(WsdlConfig.Value.BasePath);
                var request = new RestRequest(relativeUrl, Method.GET);
                try
                {
                    IRestResponse result;
                    using (MiniProfiler.Current.CustomTiming("http",$"GET {relativeUrl}", null))
                    {
                        result = client.Execute(request);
                    }

                    // Non-200 responses and empty bodies both throw inside the try. The catch
                    // therefore rewraps every failure as one HttpRequestException that names the
                    // full URL, with the original as inner exception.
                    if (result.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw new HttpRequestException($"Server returned {result.StatusCode} status code");
                    }
                    var content = result.RawBytes;
                    if (content == null || content.Length == 0)
                    {
                        throw new ArgumentException("File doesn't exists");
                    }
                    return System.Text.Encoding.UTF8.GetString(content);
                }
                catch (Exception e)
                {
                    throw new HttpRequestException($"Failed to download file from {client.BuildUri(request)}", e);
                }
            }
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            var xsd = GetXsdByAbsoluteUri(absoluteUri);
            var stream = new MemoryStream();
            // The writer is flushed but not disposed, since disposing it would close the stream.
            // Position is reset so the reader starts at the first byte.
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(xsd);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
    }
}
