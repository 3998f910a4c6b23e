/*
 * Writes network traffic to the Unity console. Each entry is a direction arrow and the head,
 * shortened to the part after the host when it looks like a URL. The message follows on the next
 * lines. JObject payloads are logged through their indented ToString.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class NetOperationsLoggerTools
{
    public enum DataDirection { Outcoming, Incoming, Internal };

    // ---------------------------------------------------------------------------
    public static void FormattedLog(string head, JObject jRequestOrResponse, DataDirection dataDirection)
    {
        FormattedLog(head, jRequestOrResponse.ToString(), dataDirection);
    }
    // ---------------------------------------------------------------------------
    public static void FormattedLog(string head, string message, DataDirection dataDirection)
    {
        var shortUrl = CutUrl(head);
        // CutUrl returns its input when it cannot shorten it, so this fallback only applies when
        // the result is null or empty.
        var truncedHead = (string.IsNullOrEmpty(shortUrl) ? head : shortUrl);
        var mark = new Dictionary<DataDirection, string> 
        {
            { DataDirection.Outcoming, "→ " },
            { DataDirection.Incoming, "← "},
            { DataDirection.Internal, "↑ "},
        };
        var resultstring = mark[dataDirection] + truncedHead + Environment.NewLine + message + Environment.NewLine;
        Debug.Log(resultstring);
    }
    // ---------------------------------------------------------------------------
    public static string CutUrl(string url)
    {
        string shortUrl = url;
        try
        {
            if (url.Contains("."))
            {
                // Takes the text from the last '.', then everything after its first '/': "a.b/c/d"
                // gives "c/d". With a dot after the path, as in "a.b/c.d", no slash follows the
                // last dot, and the whole input is returned.
                var iDot = url.LastIndexOf('.');
                string shrtUrl = url.Substring(iDot);
                var iSlash = shrtUrl.IndexOf('/');
                if (iSlash != -1)
                {
                    shortUrl = shrtUrl.Substring(iSlash + 1);
                }
            }
        }
        catch (Exception exc)
        {
            // A null url throws at Contains and ends up here; the message is logged and null is
            // returned.
            Debug.Log(exc.Message);
        }
        return shortUrl;
    }
}
