/*
 * A Dictionary that XmlSerializer can read and write. Each entry becomes an item element holding
 * key and value elements, and their contents go through per-type XmlSerializers for TKey and
 * TValue. WriteXml writes only the entries, inside the element its caller opened. ReadXml consumes
 * the whole wrapping element, end tag included.
 */
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;

[XmlRoot("Dictionary")]
public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
{
    // ---------------------------------------------------------------------------
    public XmlSchema GetSchema()
    {
        // No schema is supplied for this type.
        return null;
    }
    // ---------------------------------------------------------------------------
    public void ReadXml(System.Xml.XmlReader reader)
    {
        XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
        XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

        // An empty element such as <Dictionary/> has no end tag, so after reading past it the
        // method returns before the final ReadEndElement.
        var wasEmpty = reader.IsEmptyElement;
        reader.Read();

        if (wasEmpty)
            return;

        while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
        {
            reader.ReadStartElement("item");

            reader.ReadStartElement("key");
            TKey key = (TKey)keySerializer.Deserialize(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("value");
            TValue value = (TValue)valueSerializer.Deserialize(reader);
            reader.ReadEndElement();

            // Entries are added to whatever the dictionary already holds, and Add throws on a
            // duplicate key, so XML with a repeated key fails to load.
            this.Add(key, value);

            reader.ReadEndElement();
            // Skips whitespace so the loop condition sees either the next item or the closing
            // element.
            reader.MoveToContent();
        }
        reader.ReadEndElement();
    }
    // ---------------------------------------------------------------------------
    public void WriteXml(System.Xml.XmlWriter writer)
    {
        XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
        XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

        foreach (TKey key in this.Keys)
        {
            writer.WriteStartElement("item");

            writer.WriteStartElement("key");
            keySerializer.Serialize(writer, key);
            writer.WriteEndElement();

            writer.WriteStartElement("value");
            TValue value = this[key];
            valueSerializer.Serialize(writer, value);
            writer.WriteEndElement();

            writer.WriteEndElement();
        }
    }
}
