/*
 * Defines the exception types the controllers throw when a controller is missing or when a queued
 * sendbox message cannot be made ready to send. Each one only carries a message string.
 */
using System;

namespace DaemonComponents.Controllers
{
  public class ControllerNotFoundException : System.Exception
  {
    /// <summary>
    /// Only this type changes its text, putting "Controller:" in front of the given message.
    /// </summary>
    public ControllerNotFoundException(string message)
      : base("Controller:" + message)
    {
    }
  }

  public class GlobalUrnNotFoundInDbException : System.Exception
  {
    public GlobalUrnNotFoundInDbException(string message)
      : base(message)
    {
    }
  }

  public class LocalUrnEmptyInSendboxMessageException : System.Exception
  {
    public LocalUrnEmptyInSendboxMessageException(string message)
      : base(message)
    {
    }
  }

  public class UnknownMessageTypeInSendboxMessage : System.Exception
  {
    public UnknownMessageTypeInSendboxMessage(string message)
      : base(message)
    {
    }
  }

  public class FixMissingGlobalUrnException : System.Exception
  {
    public FixMissingGlobalUrnException(string message)
      : base(message)
    {
    }
  }
}
