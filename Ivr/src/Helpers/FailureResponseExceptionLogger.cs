using System;
using System.Text;

using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;

using NLog;

namespace Ivr.Helpers {
  /// <summary>
  /// This is FailureResponseException logger that is responsible to log extra details as well.
  /// Note: The main configuration take-away is that only the FailureResponseException inherits form System.Exception.
  /// This would make sense, because it captures  a FailureResponseData object. Even though the implementation binds
  /// to Exception, we can easily create overloads that bind directly to FailureResponseException.
  /// 
  /// Potentially: This class should be a class extension for the Logger class instead
  /// </summary>
  internal static class FailureResponseExceptionLogger {
    private static Logger log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Log \ Print the Exception + the well known diagmanager object (that is rumored to contain info!)
    /// </summary>
    public static void WarnException(this FailureResponseException fre, string text) {
      // The message is laid out as text, then a newline with the response code and optional
      // response text, then a comma and the diagnostics. Example: text "Transfer failed", code 486
      // and response text "Busy Here" give "Transfer failed\n486 Busy Here," followed by the
      // diagnostics.
      StringBuilder sb = new StringBuilder(text);

      // ResponseData and DiagnosticInformation are each optional, and either part is left out when
      // null. With no ResponseData, the comma follows the text directly.
      if (fre.ResponseData != null) {
        sb.Append('\n');
        sb.Append(fre.ResponseData.ResponseCode);
        if (fre.ResponseData.ResponseText != null) {
          sb.Append(' ');
          sb.Append(fre.ResponseData.ResponseText);
        }
      }

      if (fre.DiagnosticInformation != null) {
        sb.Append(',');
        sb.Append(fre.DiagnosticInformation.ToString());
      }

      log.WarnException(sb.ToString(), fre);
    }

    /// <summary>
    /// Log \ Print the Exception + the well known diagmanager object (that is rumored to contain info!)
    /// </summary>
    public static void WarnException(this FailureResponseException fre, string format, object arg1) { WarnException(fre: fre, text: string.Format(format: format, arg0: arg1)); }

    /// <summary>
    /// Log \ Print the Exception + the well known diagmanager object (that is rumored to contain info!)
    /// </summary>
    public static void WarnException(this FailureResponseException fre, string format, object arg1, object arg2) { WarnException(fre: fre, text: string.Format(format: format, arg0: arg1, arg1: arg2)); }

    /// <summary>
    /// Log \ Print the Exception + the well known diagmanager object (that is rumored to contain info!)
    /// </summary>
    public static void WarnException(this FailureResponseException fre, string format, params object[] args) { WarnException(fre: fre, text: string.Format(format: format, args: args)); }
  }
}
