using System.Collections.Generic;

namespace FMOOD
{
    /// <summary>
    /// A sound event: its parameters and the layers that play along them. The project keeps the
    /// events as read; GetEvent hands out clones, and each clone is started once.
    /// </summary>
    public class Event : Node<Event>
    {
        public string name;
        public List<Layer> layers = new List<Layer>();
        public Dictionary<string, EventParameter> parameters = new Dictionary<string, EventParameter>();

        /// <summary>
        /// An unknown name throws, as the layer or envelope naming it cannot play.
        /// </summary>
        public EventParameter GetParameter(string parameterName)
        {
            return parameters[parameterName];
        }

        /// <summary>
        /// New parameters with the same values; each layer clone is moved over to the new event.
        /// </summary>
        public Event Clone()
        {
            Event copy = new Event { name = name };
            foreach (EventParameter parameter in parameters.Values)
                copy.parameters.Add(parameter.name, new EventParameter { name = parameter.name, value = parameter.value });
            foreach (Layer layer in layers)
            {
                Layer layerCopy = layer.Clone();
                layerCopy.evnt = copy;
                copy.layers.Add(layerCopy);
            }
            return copy;
        }

        /// <summary>
        /// Loads the clips and starts every layer's sources on go (a new object when null).
        /// </summary>
        public void Start(UnityEngine.GameObject go = null)
        {
            for (int i = 0; i < layers.Count; ++i)
                layers[i].Start(go);
        }

        /// <summary>
        /// Applies the current parameter values to the layers' sources.
        /// </summary>
        public void Update()
        {
            for (int i = 0; i < layers.Count; ++i)
                layers[i].Update();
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
                        case "parameter":
                            EventParameter parameter = ReadElement<EventParameter>(reader, project);
                            parameters.Add(parameter.name, parameter);
                            break;
                        case "layer":
                            Layer layer = ReadElement<Layer>(reader, project);
                            layer.evnt = this;
                            layers.Add(layer);
                            break;
                        default: reader.Skip(); break;
                    }
                };
            }
        }
    }
}
