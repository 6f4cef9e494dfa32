using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace EasySetup.Services.Contracts;

/// <summary>
/// Builds the SOAP 1.2 envelope of one device operation: the operation element in its namespace,
/// with the parameters added in order. An entry object becomes child elements from its public
/// properties (null values, [XmlIgnore] properties and values whose "...Specified" flag is false
/// are left out). The user token of a logged-in session goes in the header.
/// </summary>
public class SoapRequest
{
    private const string SoapEnvelopeNamespace = "http://www.w3.org/2003/05/soap-envelope";
    private const string AuthenticationNamespace = "http://www.cydalio.com/ws/km-wsdl/security/authentication_authorization";

    private readonly string _prefix;
    private readonly string _operation;
    private readonly string _namespace;
    private readonly string? _userToken;
    /// <summary>
    /// Kept in add order; ToString writes each one inside the operation element in that order,
    /// under its own prefix and namespace.
    /// </summary>
    private readonly List<(string Prefix, string Namespace, string Name, object? Value)> _parameters = new();

    public SoapRequest(string prefix, string operation, string ns)
        : this(prefix, operation, ns, null)
    {
    }

    public SoapRequest(string prefix, string operation, string ns, string? userToken)
    {
        _prefix = prefix;
        _operation = operation;
        _namespace = ns;
        _userToken = userToken;
    }

    public void AddParam(string prefix, string ns, string name, object? value)
    {
        _parameters.Add((prefix, ns, name, value));
    }

    public override string ToString()
    {
        // No byte-order mark: the bytes are decoded back to a string, and a BOM would come out as
        // a leading U+FEFF.
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false };
        using var stream = new MemoryStream();
        // The writer is closed, flushing its buffer, at the end of this block and before
        // stream.ToArray reads the bytes.
        using (var writer = XmlWriter.Create(stream, settings))
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("SOAP-ENV", "Envelope", SoapEnvelopeNamespace);
            // Declared on the Envelope, so elements using this prefix need no declaration of their
            // own.
            writer.WriteAttributeString("xmlns", _prefix, null, _namespace);
            // A null or empty token writes no Header at all.
            if (!string.IsNullOrEmpty(_userToken))
            {
                writer.WriteStartElement("SOAP-ENV", "Header", SoapEnvelopeNamespace);
                writer.WriteStartElement("kmauth", "usertoken", AuthenticationNamespace);
                writer.WriteElementString("kmauth", "token", AuthenticationNamespace, _userToken);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            writer.WriteStartElement("SOAP-ENV", "Body", SoapEnvelopeNamespace);
            writer.WriteStartElement(_prefix, _operation, _namespace);
            foreach (var (prefix, ns, name, value) in _parameters)
            {
                WriteValue(writer, prefix, ns, name, value);
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteValue(XmlWriter writer, string prefix, string ns, string name, object? value)
    {
        if (value == null)
        {
            return;
        }
        // A string is an IEnumerable of chars, hence the exclusion. Each item of a collection
        // becomes a sibling element of the same name with no wrapper; an empty collection writes
        // nothing.
        if (value is not string && value is IEnumerable items)
        {
            foreach (var item in items)
            {
                WriteValue(writer, prefix, ns, name, item);
            }
            return;
        }
        writer.WriteStartElement(prefix, name, ns);
        string? text = ToXmlText(value);
        if (text != null)
        {
            writer.WriteString(text);
        }
        else
        {
            WriteProperties(writer, prefix, ns, value);
        }
        writer.WriteEndElement();
    }

    private static void WriteProperties(XmlWriter writer, string prefix, string ns, object entry)
    {
        var type = entry.GetType();
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexers can't be read without arguments.
            if (property.GetIndexParameters().Length > 0 || property.IsDefined(typeof(XmlIgnoreAttribute)))
            {
                continue;
            }
            var specified = type.GetProperty(property.Name + "Specified", typeof(bool));
            if (specified != null && !(bool)specified.GetValue(entry)!)
            {
                continue;
            }
            var elementName = property.GetCustomAttribute<XmlElementAttribute>()?.ElementName;
            // Nested elements reuse the parent's prefix and namespace.
            WriteValue(writer, prefix, ns, string.IsNullOrEmpty(elementName) ? property.Name : elementName, property.GetValue(entry));
        }
    }

    /// <summary>
    /// The text of a simple value, or null for an entry object.
    /// </summary>
    private static string? ToXmlText(object value)
    {
        switch (value)
        {
            case string text:
                return text;
            case Enum enumValue:
                var field = enumValue.GetType().GetField(enumValue.ToString());
                // An [XmlEnum] name wins over the member name. A combined flags value has no
                // single field, so it goes out as ToString's comma list.
                return field?.GetCustomAttribute<XmlEnumAttribute>()?.Name ?? enumValue.ToString();
            case bool flag:
                // Lower case, as XML Schema expects; bool.ToString would give True.
                return flag ? "true" : "false";
            case DateTime time:
                // RoundtripKind keeps the Kind: UTC gets Z, Local gets its offset, Unspecified
                // gets no zone.
                return XmlConvert.ToString(time, XmlDateTimeSerializationMode.RoundtripKind);
            case IFormattable number when value.GetType().IsPrimitive || value is decimal:
                // Invariant culture, so 1.5 stays 1.5 whatever the user's locale.
                return number.ToString(null, CultureInfo.InvariantCulture);
            default:
                return null;
        }
    }
}
