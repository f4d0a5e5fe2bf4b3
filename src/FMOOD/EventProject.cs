using System.Collections.Generic;
using System.Xml;

namespace FMOOD
{
    /// <summary>
    /// A sound-definition XML: a root element holding name, event and sounddeffolder elements.
    /// Sound defs register here by name while they are read, so layers find their waveforms.
    /// </summary>
    public class EventProject : Node<EventProject>
    {
        public string name;
        Dictionary<string, Event> events = new Dictionary<string, Event>();
        Dictionary<string, SoundDef> soundDefs = new Dictionary<string, SoundDef>();

        public static EventProject Load(string path)
        {
            using (XmlReader reader = XmlReader.Create(path))
            {
                reader.MoveToContent();
                EventProject project = new EventProject();
                return project.ReadBody(reader, project);
            }
        }

        /// <summary>
        /// A fresh copy of the named event, to be started by the caller. An unknown name throws.
        /// </summary>
        public Event GetEvent(string eventName)
        {
            return events[eventName].Clone();
        }

        internal void RegisterSoundDef(SoundDef soundDef)
        {
            soundDefs[soundDef.name] = soundDef;
        }

        internal SoundDef GetRegistratedSoundDef(string soundDefName)
        {
            return soundDefs[soundDefName];
        }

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
                        case "event":
                            Event evnt = ReadElement<Event>(reader, project);
                            events.Add(evnt.name, evnt);
                            break;
                        case "sounddeffolder":
                            ReadElement<SoundDefFolder>(reader, project);
                            break;
                        default: reader.Skip(); break;
                    }
                };
            }
        }
    }
}
