/*
 * Holds one sound placed on a layer: its active range on the parameter axis (startPosition to
 * startPosition + length), loop mode, autopitch settings and volume. The XML parser fills these
 * from child elements, and Layer.Start attaches the loaded audioClip. Numbers are read with
 * TryParse, so text that fails to parse leaves the field at 0. A missing "volume" element
 * therefore leaves volume at 0, which silences the sound in Layer's volume product.
 */
namespace FMOOD
{
    public class Sound : Node<Sound>
    {
        public enum StartMode
        {
            Immedate,
            WaitForPrevious
        }
        public enum StartTimeMode
        {
            StartAtBeginning,
            StartAtRandomTime
        }
        /// <summary>
        /// Parsed from an integer: 0 is LoopAndCutoff, 1 OneShot, 2 LoopAndPlayToEnd. Layer loops
        /// the source for 0 and 2.
        /// </summary>
        public enum LoopMode
        {
            LoopAndCutoff,
            OneShot,
            LoopAndPlayToEnd
        }
        public enum AutopitchParameter
        {
            EventPrimaryParameter,
            LayerControlParameter
        }
        public string name;
        /// <summary>
        /// Position on the control parameter axis where the sound becomes active.
        /// </summary>
        public float startPosition;
        /// <summary>
        /// Span of the active range on the same axis as startPosition.
        /// </summary>
        public float length;

        public StartMode startMode;
        public LoopMode loopMode;
        public int loopCount;

        // Autopitch Effect
        public bool autoPitchEnabled;
        public AutopitchParameter autopitchparameter;
        
        /// <summary>
        /// Referene where the "pitch parameter" is 1.0 on running the event
        /// </summary>
        public float autopitchReference;

        /// <summary>
        /// pitch when "pitch parameter" is 0.0
        /// </summary>
        public float autopitchAtMin;

        public float fineTune;
        public float volume;
        
        public int fadeInType;
        public int fadeOutType;

        /// <summary>
        /// Set by Layer.Start from Resources.Load.
        /// </summary>
        internal UnityEngine.AudioClip audioClip;
        internal StartTimeMode startTimeMode = StartTimeMode.StartAtRandomTime;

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
                        case "x":
                            // When parsing fails, TryParse leaves the field at 0. The text is
                            // parsed with the invariant culture's number format.
                            float.TryParse(ExtractXMLStringContent(reader), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out startPosition);
                            break;
                        case "width":
                            float.TryParse(ExtractXMLStringContent(reader), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out length);
                            break;
                        case "loopmode":
                            int loopMode_;
                            int.TryParse(ExtractXMLStringContent(reader), out loopMode_);
                            // When the text fails to parse, loopMode_ is 0, so the mode becomes
                            // LoopAndCutoff. Numbers outside 0–2 are cast without a check.
                            loopMode = (LoopMode)loopMode_;
                            break;
                        case "loopcount2":
                            int.TryParse(ExtractXMLStringContent(reader), out loopCount);
                            break;
                        case "autopitchenabled":
                            int enabled;
                            int.TryParse(ExtractXMLStringContent(reader), out enabled);
                            // Any nonzero integer enables autopitch; text that fails to parse
                            // gives 0, so autopitch stays off.
                            autoPitchEnabled = (enabled != 0);
                            break;
                        case "autopitchreference":
                            float.TryParse(ExtractXMLStringContent(reader), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out autopitchReference);
                            break;
                        case "autopitchatzero":
                            float.TryParse(ExtractXMLStringContent(reader), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out autopitchAtMin);
                            break;
                        case "volume":
                            float.TryParse(ExtractXMLStringContent(reader), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out volume);
                            break;
                        default: reader.Skip(); break;
                    }
                };
            }
        }
    }
}
