/*
 * Sorts a connection exception into a message, a no-internet flag and a UI reaction. Any exception
 * that is not a SocketException, and any socket error other than ConnectionRefused, counts as no
 * internet and calls OnNoInternet if one is given. ConnectionRefused opens the server-down window
 * instead and leaves the flag false.
 */
using System;
using System.Net.Sockets;

public static class ConnectExceptionHandler
{
    public static void Handle(Exception ex, Action OnNoInternet, out bool noInternet, out string message)
    {
        noInternet = false;
        message = String.Empty;

        if (ex == null)
        {
            message = "No exception";
            return;
        }

        var exceptionType = ex.GetType();

        // The check is on the exact type, so a class derived from SocketException also takes this
        // branch.
        if (exceptionType != typeof(SocketException))
        {
            message = exceptionType.Name.ToString();
            noInternet = true;
            if (OnNoInternet != null)
            {
                OnNoInternet();
            }
            return;
        }

        var castedEx = (SocketException)ex;
        var errorCode = castedEx.SocketErrorCode;
        var source = castedEx.Source;

        message = string.Format("SocketException, {0}, {1}", errorCode, source);
        
        if (errorCode == SocketError.ConnectionRefused)
        {
            var window = SingletonMonoBehaviour<WindowManager>.Instance.Open<ServerIsDownWindow>();
            window.Init();
            return;
        }

        noInternet = true;

        if (OnNoInternet != null)
        {
            OnNoInternet();
        }
    }
}
