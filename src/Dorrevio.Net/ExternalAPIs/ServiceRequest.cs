/*
 * Wraps one HttpWebRequest: the constructor sets URI, verb and headers, CreateRequest writes an
 * optional body, and GetResponseBody sends the request and reads the reply as text. CreateRequest
 * must come before GetResponseBody, because the request stream cannot be opened once the response
 * has been asked for.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace Dorrevio.Net.ExternalAPIs
{
  public enum HttpVerbs
  {
    GET
  }

  /// <summary>
  /// One HTTP request to a service; an HTTP error status surfaces as a <see cref="WebException"/>.
  /// </summary>
  public class ServiceRequest
  {
#pragma warning disable SYSLIB0014 // WebRequest: its WebException carries the response that callers summarise
    private readonly HttpWebRequest _request;

    public ServiceRequest(Uri uri, HttpVerbs verb, NameValueCollection headers)
    {
      _request = WebRequest.CreateHttp(uri);
      _request.Method = verb.ToString();
      _request.Headers.Add(headers);
    }
#pragma warning restore SYSLIB0014

    /// <summary>
    /// Sends the body, when there is one.
    /// </summary>
    public void CreateRequest(string body)
    {
      if (body == null) return;
      using (StreamWriter writer = new StreamWriter(_request.GetRequestStream()))
      {
        writer.Write(body);
      }
    }

    public string GetResponseBody(bool throwOnError)
    {
      WebResponse response;
      try
      {
        response = _request.GetResponse();
      }
      catch (WebException ex) when (!throwOnError && ex.Response != null)
      {
        // With throwOnError false, an error status such as 404 still yields its body; an error
        // with no response, such as a timeout, is rethrown.
        response = ex.Response;
      }
      using (response)
      using (StreamReader reader = new StreamReader(response.GetResponseStream()))
      {
        return reader.ReadToEnd();
      }
    }
  }
}
