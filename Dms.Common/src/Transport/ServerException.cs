/*
 * Exception subclass that adds no members; its four constructors pass straight to Exception,
 * including the protected serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Dms.Common.Transport
{
  public class ServerException : Exception
  {
    public ServerException()
    {
    }

    public ServerException(string message)
      : base(message)
    {
    }

    public ServerException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    protected ServerException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
