/*
 * Reads a named XmlNode attribute as an int, float, int list, string, DateTime or bool. Also
 * measures a DateTime from a fixed origin and renders a node as indented XML text. Each reader
 * indexes Attributes directly, so a missing attribute throws a NullReferenceException instead of
 * giving a default. GetInt is the lenient reader: text it cannot parse yields 0, while the others
 * throw.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Collections.Generic;

public static class XmlNodeExtentions
{
    // ---------------------------------------------------------------------------
    public static int GetInt(this XmlNode xmlNode, string attrName)
    {
        int nodeValue = 0;
        // int.TryParse fails on "2.7", which then falls to the float branch below.
        var converted = int.TryParse(xmlNode.Attributes[attrName].Value, out nodeValue);
        if (!converted)
        {
            float nodeFloat = 0;
            // Lets "2.7" give 2, truncated toward zero; invariant culture, as in GetFloat.
            converted = float.TryParse(xmlNode.Attributes[attrName].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out nodeFloat);

            if (converted)
            {
                // When neither parse succeeds, 0 is returned, which looks the same as a real zero.
                // A float outside int range gives an unspecified value from this cast.
                nodeValue = (int)nodeFloat;
            }
        }
        return nodeValue;
    }
    // ---------------------------------------------------------------------------
    public static float GetFloat(this XmlNode xmlNode, string attrName)
    {
        // With the invariant culture, "1.5" reads as 1.5 regardless of the device locale;
        // malformed text throws FormatException.
        var nodeValue = float.Parse(xmlNode.Attributes[attrName].Value, CultureInfo.InvariantCulture);
        return nodeValue;
    }
    // ---------------------------------------------------------------------------
    public static List<int> GetIntList(this XmlNode xmlNode, string attrName)
    {
        var result = new List<int>();
        // int.Parse accepts surrounding spaces, so "1, 2, 3" works. An empty attribute or a
        // trailing comma produces an empty part, which throws.
        var values = xmlNode.Attributes[attrName].Value.Split(',');
        foreach (string strVal in values)
            result.Add(int.Parse(strVal));
        return result;
    }
    // ---------------------------------------------------------------------------
    public static string GetStr(this XmlNode xmlNode, string attrName)
    {
        string nodeValue = xmlNode.Attributes[attrName].Value;
        return nodeValue;
    }
    // ---------------------------------------------------------------------------
    public static DateTime GetTime(this XmlNode xmlNode, string attrName)
    {
        // DateTime.Parse uses the current culture, so which formats are accepted depends on the
        // device locale.
        DateTime nodeValue = DateTime.Parse(xmlNode.Attributes[attrName].Value);
        return nodeValue;
    }
    // ---------------------------------------------------------------------------
    public static double GetTotalSeconds(this DateTime dt)
    {
        // Dates earlier than the origin give negative values: one day before gives -86400.
        DateTime origin = new DateTime(2016, 1, 1, 0, 0, 0); // Берем за точку отсчета 1 января 2016 года
        // Seconds since 1 January 2016 with no time zone handling.
        return (dt - origin).TotalSeconds;
    }
    // ---------------------------------------------------------------------------
    public static bool GetBool(this XmlNode xmlNode, string attrName)
    {
        // bool.Parse accepts only "true" or "false", ignoring case and surrounding whitespace; "1"
        // or "yes" throws.
        bool nodeValue = bool.Parse(xmlNode.Attributes[attrName].Value);
        return nodeValue;
    }
    // ---------------------------------------------------------------------------
    public static string GetString(this XmlNode node, int indentation)
    {
        using (StringWriter sw = new StringWriter())
        {
            // Disposing the XmlTextWriter flushes everything into sw, and ToString still works on
            // the closed StringWriter.
            using (XmlTextWriter xw = new XmlTextWriter(sw))
            {
                xw.Formatting = Formatting.Indented;
                // The count is in characters of the writer's default indent character, a space.
                xw.Indentation = indentation;
                node.WriteTo(xw);
            }
            return sw.ToString();
        }
    }
}
