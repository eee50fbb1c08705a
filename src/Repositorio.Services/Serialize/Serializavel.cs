/*
 * Base for types serialized to and from XML. T is the derived type itself, so Deserialize returns
 * it without a cast and Serialize writes it with an XmlSerializer built for that type.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Repositorio.Services.Serialize
{
    public abstract class Serializavel<T> where T : Serializavel<T>
    {
        public XmlDocument Serialize()
        {
            XmlSerializer serializador = new XmlSerializer(typeof(T));
            XmlDocument documento = new XmlDocument();
            using (MemoryStream memoria = new MemoryStream())
            {
                // Writes UTF-8 without a byte-order mark. leaveOpen true keeps the MemoryStream
                // usable after the writer is disposed, and disposal flushes the XML before it is
                // read back.
                using (StreamWriter escritor = new StreamWriter(memoria, new UTF8Encoding(false), 1024, true))
                {
                    serializador.Serialize(escritor, this);
                }
                memoria.Position = 0;
                documento.Load(memoria);
            }
            return documento;
        }

        public static T Deserialize(string pXml)
        {
            XmlSerializer serializador = new XmlSerializer(typeof(T));
            using (StringReader leitor = new StringReader(pXml))
            {
                return (T)serializador.Deserialize(leitor);
            }
        }
    }
}
