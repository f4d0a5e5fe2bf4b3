/*
 * Gives a layer a volume that follows one event parameter by interpolating linearly between sorted
 * points. Parsing fills controlParameterName and the points, and Setup must then be called with
 * the owning event to look the parameter up by name before volume is read. volume scans for the
 * first point at or past the parameter's value and blends it with the one before it. A clone
 * carries the name and points but not the looked-up parameter, so each clone needs its own Setup.
 */
using System.Collections.Generic;

namespace FMOOD
{
    /// <summary>
    /// A layer's volume along one event parameter: straight lines between points (x: parameter,
    /// y: volume), flat beyond the first and last. Without a parameter or points the volume is 1.
    /// </summary>
    public class Envelope : Node<Envelope>
    {
        public string controlParameterName;
        List<Point> points = new List<Point>();
        EventParameter controlParameter;
        FMOOD.Internal.Blender linearBlender = new FMOOD.Internal.Blender();

        /// <summary>
        /// The clone shares the points, which are never changed after reading.
        /// </summary>
        public Envelope Clone()
        {
            // controlParameter is left null here, so the clone plays at volume 1 until Setup is
            // run against the clone's own event.
            return new Envelope { controlParameterName = controlParameterName, points = points };
        }

        public void Setup(Event evnt)
        {
            // An empty name leaves the parameter null; an unknown name throws from GetParameter.
            controlParameter = string.IsNullOrEmpty(controlParameterName) ? null : evnt.GetParameter(controlParameterName);
        }

        public float volume
        {
            get
            {
                if (controlParameter == null || points.Count == 0) return 1.0f;
                float x = controlParameter.value;
                if (x <= points[0].x) return points[0].y;
                for (int i = 1; i < points.Count; ++i)
                {
                    // Because the points are sorted, the first point at or past x, together with
                    // the one before it, brackets x.
                    if (x <= points[i].x)
                    {
                        float fout, fin;
                        // With points (0, 0.2) and (10, 1) and x = 5, fin and fout are both 0.5,
                        // so the volume is 0.2 * 0.5 + 1 * 0.5 = 0.6.
                        linearBlender.Blend(x, new FMOOD.Internal.Range(points[i - 1].x, points[i].x), out fout, out fin);
                        return points[i - 1].y * fout + points[i].y * fin;
                    }
                }
                return points[points.Count - 1].y;
            }
        }

        internal override ReadElementBody xmlElementParser
        {
            get
            {
                return (reader, project) =>
                {
                    switch (reader.Name)
                    {
                        case "controlparameter":
                            controlParameterName = ExtractXMLStringContent(reader);
                            break;
                        case "point":
                            points.Add(ReadElement<Point>(reader, project));
                            // Sorting after every point keeps the order that volume's scan relies
                            // on, whatever order the XML lists the points in.
                            points.Sort((a, b) => a.x.CompareTo(b.x));
                            break;
                        default: reader.Skip(); break;
                    }
                };
            }
        }

        class Point : Node<Point>
        {
            public float x;
            public float y;

            internal override ReadElementBody xmlElementParser
            {
                get
                {
                    return (reader, project) =>
                    {
                        switch (reader.Name)
                        {
                            // If the text does not parse, TryParse sets x to 0. AllowThousands
                            // with the invariant culture reads "1,000" as 1000.
                            case "x": float.TryParse(ExtractXMLStringContent(reader), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out x); break;
                            case "y": float.TryParse(ExtractXMLStringContent(reader), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out y); break;
                            default: reader.Skip(); break;
                        }
                    };
                }
            }
        }
    }
}
