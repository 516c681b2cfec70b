/*
 * Converts objects to and from JSON with Json.NET and XML with XmlSerializer. Most conversions
 * come in two forms: one swallows any failure and returns an empty string or default, and the
 * other adds an out errorMsg that carries the exception text and is empty on success. The forms
 * that let exceptions through are DeepClone, ToXmlString and ToXmlObject<T> without an errorMsg.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Xml.Serialization;

namespace ALVOVIA.FreedomPay.Internal
{
    internal static class ObjectExtensions
    {
        /// <summary>
        /// The copy is a JSON round trip. Members Json.NET skips stay at their defaults, and shared
        /// references become separate objects. An object Json.NET cannot write throws.
        /// </summary>
        public static T DeepClone<T>(this T toClone)
        {
            string json = JsonConvert.SerializeObject(toClone);
            // The read side swallows parse errors, so a JSON text that cannot be read back gives
            // default(T) rather than an exception.
            return json.ToJsonObject<T>();
        }
        public static string ToJsonText(this object data)
        {
            // Any serialization failure returns an empty string, while a null data serializes to
            // the text null.
            string json = "";
            try
            {
                json = JsonConvert.SerializeObject(data);
            }
            catch { }

            return json;
        }
        public static string ToJsonText(this object data, out string errorMsg)
        {
            string json = "";
            errorMsg="";
            try
            {
                json = JsonConvert.SerializeObject(data);
            }
            catch (Exception exc)
            {
                errorMsg = exc?.ToString();
            }

            return json;
        }

        /// <summary>
        /// Unlike ToXmlString, this keeps the XML declaration and the default xsi and xsd namespace
        /// declarations; the declaration names utf-16, since StringWriter reports that encoding. A
        /// null data or any serializer error gives an empty string.
        /// </summary>
        public static string ToXML(this object data)
        {
            string serializedData = string.Empty;

            try
            {
                var serializer = new XmlSerializer(data.GetType());
                var stringwriter = new System.IO.StringWriter();
                using (var writer = System.Xml.XmlWriter.Create(stringwriter))
                {
                    serializer.Serialize(writer, data);
                    serializedData = stringwriter.ToString();
                }
            }
            catch (Exception)
            {
            }

            return serializedData;

        }

        public static T ToJsonObject<T>(this string json)
        {
            T result = default(T);
            try
            {
                // A null or unreadable json, or one with a value that cannot convert to T's
                // members, gives default(T), which is null for reference types.
                result = JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
            }
            return result;

        }
        public static T ToJsonObject<T>(this string json, out string errorMsg)
        {
            errorMsg = "";
            T result = default(T);
            try
            {
                result = JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception exc)
            {
                errorMsg = exc?.ToString();
            }
            return result;

        }
        public static object ToJsonObject(this string json, Type type)
        {
            object result = null;
            try
            {
                result = JsonConvert.DeserializeObject(json, type);
            }
            catch (Exception)
            {
            }
            return result;

        }
        public static object ToJsonObject(this string json, Type type, out string errorMsg)
        {
            errorMsg = "";
            object result = null;
            try
            {
                result = JsonConvert.DeserializeObject(json, type);
            }
            catch (Exception exc)
            {
                errorMsg = exc?.ToString();
            }
            return result;

        }

        public static string ToXmlString(this object data, out string errorMsg)
        {
            string xml = "";
            errorMsg = "";
            try
            {
                // Exceptions from ToXmlString, such as a null data or a type XmlSerializer cannot
                // handle, become errorMsg with an empty result.
                xml = data.ToXmlString();
            }
            catch (Exception exc)
            {
                errorMsg = exc?.ToString();
            }

            return xml;
        }
        public static T ToXmlObject<T>(this string xml, out string errorMsg)
        {
            errorMsg = "";
            T result = default(T);
            try
            {
                result = xml.ToXmlObject<T>();
            }
            catch (Exception exc)
            {
                errorMsg = exc.ToString();
            }
            return result;

        }

        /// <summary>
        /// Writes the element without an XML declaration and with the empty namespace mapping, so
        /// the root carries no xmlns attributes; a null data throws NullReferenceException from
        /// GetType.
        /// </summary>
        public static string ToXmlString(this object data)
        {
            string str = "";
            var xmlserializer = new XmlSerializer(data.GetType());
            var xmlns = new XmlSerializerNamespaces();
            xmlns.Add(string.Empty, string.Empty);
            var settings = new System.Xml.XmlWriterSettings();
            settings.OmitXmlDeclaration = true;  
            using (var writer = new StringWriter())
            {
                using (var xmlWriter = System.Xml.XmlWriter.Create(writer, settings))
                {
                    xmlserializer.Serialize(xmlWriter, data, xmlns);
                    str = writer.ToString();
                }
            }
            return str;
        }
        public static T ToXmlObject<T>(this string xml)
        {
            T result = default(T);
            // The text's root element must match T's XmlRoot, which for FWSubmitResult is
            // SubmitResult, or Deserialize throws InvalidOperationException; a null xml throws
            // from StringReader.
            using (var reader = new StringReader(xml))
            {
                var ser = new XmlSerializer(typeof(T));
                result = (T)ser.Deserialize(reader);
             
            }
            return result;
        }
    }
}
