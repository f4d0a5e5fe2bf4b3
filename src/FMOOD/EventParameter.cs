namespace FMOOD
{
    /// <summary>
    /// A named input of an event. The game sets value; layers and envelopes read it.
    /// </summary>
    public class EventParameter : Node<EventParameter>
    {
        public string name;
        public float value;

        internal override ReadElementBody xmlElementParser
        {
            get
            {
                return (reader, project) =>
                {
                    switch (reader.Name)
                    {
                        case "name": name = ExtractXMLStringContent(reader); break;
                        default: reader.Skip(); break;
                    }
                };
            }
        }
    }
}
