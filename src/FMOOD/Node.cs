using System.Xml;

namespace FMOOD
{
    /// <summary>
    /// Reads one child element of a node. The reader starts on the child's start tag and is left
    /// after the child's end tag (as Skip leaves it).
    /// </summary>
    internal delegate void ReadElementBody(XmlReader reader, EventProject project);

    /// <summary>
    /// A part of the sound-definition XML; T is the node's own class. Whitespace between elements
    /// is kept, which SoundDef's hand-walked waveform element relies on.
    /// </summary>
    public abstract class Node<T> where T : Node<T>
    {
        internal abstract ReadElementBody xmlElementParser { get; }

        internal static U ReadElement<U>(XmlReader reader, EventProject project) where U : Node<U>, new()
        {
            return new U().ReadBody(reader, project);
        }

        /// <summary>
        /// Hands each child element of the element the reader is on to xmlElementParser, then moves
        /// past the element's end tag.
        /// </summary>
        internal T ReadBody(XmlReader reader, EventProject project)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return (T)this;
            }
            ReadElementBody body = xmlElementParser;
            reader.Read();
            while (reader.NodeType != XmlNodeType.EndElement && !reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element)
                    body(reader, project);
                else
                    reader.Read();
            }
            reader.Read();
            return (T)this;
        }

        /// <summary>
        /// The trimmed text of the element the reader is on; the reader is left after its end tag.
        /// </summary>
        protected static string ExtractXMLStringContent(XmlReader reader)
        {
            return reader.ReadElementContentAsString().Trim();
        }
    }
}
