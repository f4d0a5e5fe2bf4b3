/*
 * Builds a tree of sound definitions from XML: each folder keeps its definitions and subfolders
 * keyed by name, and reads nested folders recursively through ReadElement.
 */
using System.Collections.Generic;

namespace FMOOD
{
    public class SoundDefFolder : Node<SoundDefFolder>
    {
        public string name;
        internal Dictionary<string, SoundDef> soundDefs = new Dictionary<string, SoundDef>();
        internal Dictionary<string, SoundDefFolder> soundDefFolders = new Dictionary<string, SoundDefFolder>();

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
                            break;
                        case "sounddef": 
                            SoundDef sounddef = ReadElement<SoundDef>(reader, project);
                            // Dictionary.Add throws when two definitions or folders in one folder
                            // share a name.
                            soundDefs.Add(sounddef.name, sounddef);
                            break;
                        case "sounddeffolder":
                            SoundDefFolder folder = ReadElement<SoundDefFolder>(reader, project);
                            soundDefFolders.Add(folder.name, folder);
                            break;
                        default: reader.Skip(); break;
                    }

                };
            }
        }
    }
}
