/*
 * Loads the raw bytes behind a URI and formats URIs for log messages. GetFileContents reads file
 * URIs straight from disk. Any other URI goes through WebRequest with a revalidating cache policy
 * and, for HTTP, redirects followed. The caller's URI is then replaced with the response URI, so
 * later relative lookups and logs use the final location.
 */
using System;
using System.Net;
using System.IO;

namespace Atlas.PalEngine
{
public static class PalEngineUtil
{

  public static string GetLocationName(Uri uri)
  {
    if (uri == null)
      return "(null)";
    if (uri.IsFile)
      return uri.LocalPath;
    return uri.ToString();
  }

  /// <summary>
  /// The base WebResponse throws NotSupportedException for ResponseUri, so such responses keep the
  /// requested URI.
  /// </summary>
  private static Uri GetEffectiveUri(WebResponse webrsp, Uri defaultUri)
  {
    try
    {
      return webrsp.ResponseUri;
    }
    catch (NotSupportedException)
    {
      return defaultUri;
    }
  }

  /// <summary>
  /// ContentLength is -1 when the length is unknown; that and zero both fall back to the default.
  /// </summary>
  private static int GetEstimatedSize(WebResponse webrsp, int defaultSize)
  {
    try
    {
      var size = (int) webrsp.ContentLength;
      if (size > 0)
        return size;
    }
    catch (NotSupportedException)
    {
      // do nothing
    }

    return defaultSize;
  }

  private static void StreamCopy(System.IO.Stream src, System.IO.Stream dst, byte[] buffer)
  {
    int bytesRead;
    while ((bytesRead = src.Read(buffer, 0, buffer.Length)) > 0)
    {
      dst.Write(buffer, 0, bytesRead);
    }
  }

  public static byte[] GetFileContents(ref Uri location)
  {
    if (location.IsFile)
    {
      return File.ReadAllBytes(location.LocalPath);
    }

    var webreq = WebRequest.Create(location);
    webreq.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Revalidate);
    var httpreq = webreq as HttpWebRequest;
    if (httpreq != null)
    {
      httpreq.AllowAutoRedirect = true;
    }
    WebResponse webrsp = webreq.GetResponse();
    location = GetEffectiveUri(webrsp, location);
    int const_size_estimate = GetEstimatedSize(webrsp, 512);
    MemoryStream ms = new MemoryStream(const_size_estimate);
    // The copy buffer is capped at 4096 bytes: a 100000-byte response gets a 100000-byte stream
    // capacity but a 4096-byte buffer, while a 300-byte one gets 300 for both.
    byte[] buffer = new byte[const_size_estimate < 4096 ? const_size_estimate : 4096];
    using (Stream outputStream = webrsp.GetResponseStream())
    {
      StreamCopy(outputStream, ms, buffer);
    }
    return ms.ToArray();
  }
}

}
