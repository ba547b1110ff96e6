using System;


namespace zalsafen
{
  /// <summary>
  /// Base exception for errors raised by this client; a DeviceValue write to a value that is not
  /// Settable throws it.
  /// </summary>
  public class ZalsafenException : Exception
  {
    
    public ZalsafenException()
    {

    }


    public ZalsafenException(string message)
      : base(message)
    {

    }


    public ZalsafenException(string message, Exception inner)
      : base(message, inner)
    {

    }


  }



  /// <summary>
  /// Derives from Exception, not ZalsafenException, so a catch of ZalsafenException does not catch it.
  /// </summary>
  public class ZalsafenSinglePointOfControlException : Exception
  {

    public ZalsafenSinglePointOfControlException()
    {

    }


    public ZalsafenSinglePointOfControlException(string message)
      : base(message)
    {

    }


    public ZalsafenSinglePointOfControlException(string message, Exception inner)
      : base(message, inner)
    {

    }


  }



}
