using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml;

namespace Dorrevio.Net.Utility
{
  public static class Extensions
  {
    /// <summary>
    /// The innermost exception of those that only wrap another.
    /// </summary>
    public static Exception Unwrapped(this Exception exception)
    {
      while ((exception is AggregateException || exception is TargetInvocationException) && exception.InnerException != null)
      {
        exception = exception.InnerException;
      }
      return exception;
    }

    /// <summary>
    /// The HTTP status of the response, or the error status when there is no response.
    /// </summary>
    public static string Summary(this WebException exception)
    {
      return exception.Response is HttpWebResponse response
        ? $"{(int)response.StatusCode} {response.StatusDescription}"
        : exception.Status.ToString();
    }

    public static string Pretty(this XmlDocument document, XmlWriterSettings settings)
    {
      using (StringWriter text = new StringWriter())
      {
        using (XmlWriter writer = XmlWriter.Create(text, settings))
        {
          document.Save(writer);
        }
        return text.ToString();
      }
    }
  }
}
