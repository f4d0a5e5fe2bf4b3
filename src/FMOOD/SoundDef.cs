/*
 * Reads one sound definition, its name and waveform file name, from XML. As soon as the name is
 * read, the definition registers itself with the project, so Layer.Start can look it up by name.
 * The waveform file name is read into the same object afterwards.
 */
using System.Xml;

namespace FMOOD
{
    public class SoundDef : Node<SoundDef>
    {
        public string name;
        /// <summary>
        /// the relative path+filename after Project/Sounds
        /// "Waveform/filename": "Ogg/Wind_loop_A_ext.ogg", means it will look for: "Sounds/Ogg/Wind_loop_A_ext.ogg"
        /// </summary>
        internal string waveformFilename;

        internal override ReadElementBody xmlElementParser
        {
            get
            {
                return (reader, project) =>
                {
                    switch (reader.Name)
                    {
                        case "name":
                            name = ExtractXMLStringContent(reader);
                            project.RegisterSoundDef(this);
                            break;
                        case "waveform":
                            // Reads the children of "waveform" and keeps only "filename". At the
                            // closing tag, one more Read steps past it before the loop ends.
                            while (reader.Read())
                            {
                                if (reader.NodeType == System.Xml.XmlNodeType.Element)
                                {
                                    switch (reader.Name)
                                    {
                                        case "filename": waveformFilename = ExtractXMLStringContent(reader); break;
                                        default: reader.Skip(); break;

                                    }
                                }
                                else if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                                {
                                    reader.Read();
                                    break;
                                }
                            }
                            break;
                        default: reader.Skip(); break;
                    }
                };
            }
        }
    }
}
