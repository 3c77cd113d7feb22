/*
 * Wraps XmlSerializer to turn objects into XML strings and back.
 */
using System.IO;
using System.Xml.Serialization;

namespace lib.rssp.exsig
{
    #region  Xml PDF Serialize Class
    public class Serializer
    {
        /// <summary>
        /// Reads with typeof(T), so the input must be XML that XmlSerializer accepts for T.
        /// </summary>
        public static T Deserialize<T>(string input)
         where T : class
        {
            XmlSerializer ser = new XmlSerializer(typeof(T));

            using (StringReader sr = new StringReader(input))
            {
                return (T)ser.Deserialize(sr);
            }
        }

        /// <summary>
        /// Builds the serializer from the runtime type, so a derived object is written as its own
        /// type. A null argument throws NullReferenceException at GetType.
        /// </summary>
        public static string Serialize<T>(T ObjectToSerialize)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(ObjectToSerialize.GetType());
            using (StringWriter textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, ObjectToSerialize);
                return textWriter.ToString();
            }
        }
    }
    #endregion
}
