using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Fennotor.Common.Utils
{
    public static class SerializeUtils
    {
        public static void ToXmlStream(object obj, Type type, TextWriter textWriter)
        {
            XmlTextWriter writer = new XmlTextWriter(textWriter);
            writer.Formatting = Formatting.Indented;
            XmlSerializer serializer = new XmlSerializer(type);
            serializer.Serialize(textWriter, obj);
        }

        public static void ToXmlStream<T>(T obj, TextWriter textWriter)
        {
            ToXmlStream(obj, typeof(T), textWriter);
        }

        public static object FromXmlStream(Type type, TextReader textReader)
        {
            XmlSerializer serializer = new XmlSerializer(type);

            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Parse;
                settings.XmlResolver = null;
                return serializer.Deserialize(XmlReader.Create(textReader, settings));
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public static T FromXmlStream<T>(TextReader textReader)
        {
            return (T)FromXmlStream(typeof(T), textReader);
        }

        public static string ToXmlString(object obj, Type type)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                ToXmlStream(obj, type, stringWriter);

                return stringWriter.ToString();
            }
        }

        public static string ToXmlString<T>(T obj)
        {
            return ToXmlString(obj, typeof(T));
        }

        public static object FromXmlString(Type type, string Xml)        
        {
            using(StringReader stringReader = new StringReader(Xml))
            {
                return FromXmlStream(type, stringReader);
            }
        }        
 
        public static T FromXmlString<T>(string Xml)
        {
            return (T)FromXmlString(typeof(T), Xml);
        }

        #if !COMPACTFRAMEWORK
                public static void ToXmlFile(object obj, Type type, string filename)
                {
                    using (StreamWriter streamWriter = new StreamWriter(filename))
                    {
                        ToXmlStream(obj, type, streamWriter);
                    }
                }

                public static void ToXmlFile<T>(T obj, string filename)
                {
                    ToXmlFile(obj, typeof(T), filename);
                }

                public static object FromXmlFile(Type type, string filename)
                {
                    using (StreamReader streamReader = new StreamReader(filename))
                    {
                        return FromXmlStream(type, streamReader);
                    }
                }

                public static T FromXmlFile<T>(string filename)
                {
                    return (T)FromXmlFile(typeof(T), filename);
                }

        #endif
    }
}
