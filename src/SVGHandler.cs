/*
 * Reads an SVG file with a forward-only XmlReader, takes the document size from the root svg
 * element, and turns each path element inside it into either a triangulated Unity mesh or, for
 * Inkscape arcs, an Ellipse. Both conversions flip the y axis (SVG y grows downward) and shift
 * coordinates so the anchor point, given as a fraction of the document size, becomes the origin.
 * Because conversions use documentSize, the width and height must be read before any path. Each
 * non-arc path replaces the previous mesh, so only the last one is kept. TransformMesh can then
 * rescale and move that mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Xml;
using UnityEngine;

public class SVGHandler
{
	public class Ellipse {
		public Vector2 center;
		public Vector2 radius;

		public Ellipse (Vector2 center, Vector2 radius){
			this.radius = radius;
			this.center = center;
		}
	}

	/// <summary>
	/// Width and height from the svg element's attributes, in document units.
	/// </summary>
	public Vector2 documentSize { get; private set; }
	public Mesh mesh;
	/// <summary>
	/// Stays null until the first arc path is read.
	/// </summary>
	public List<Ellipse> ellipses;

	/// <summary>
	/// Origin as a fraction of documentSize; (0.5,0.5) puts the origin at the document centre.
	/// </summary>
	Vector2 anchorPoint;
	
	private static Dictionary<string, int> bezierDegree;
	private static Dictionary<string, int> polySize;
	private static Dictionary<string, int> poly_to_bezier;
	private static Dictionary<string, int> lineCount;
	private static Dictionary<string, int> startPoint;
	
	private SVGHandler()
	{
	}
	
	public static SVGHandler Load(string filename, Vector2 anchorPoint)
	{
		SVGHandler svg = null;
		
		// A missing file returns null rather than throwing.
		if( System.IO.File.Exists(filename) )
		{
			using (XmlReader reader = XmlReader.Create(filename)) 
			{
				svg = new SVGHandler();
				svg.anchorPoint = anchorPoint;
				
		        while (reader.Read())
		        {
		            if (reader.NodeType == XmlNodeType.Element)
		            {
		                switch (reader.Name)
		                {
							// Only an svg element at the top level is read; any other top-level
							// element is skipped along with its children.
							case "svg":
								svg.ReadTagSVG(reader);
								break;
							default:
								reader.Skip();
								break;
						}
					}
				}
			}
		}
		
		return svg;
	}
	
	/// <summary>
	/// Parses a single "x,y" token; the invariant culture makes the decimal point a dot regardless
	/// of system locale, so "4.5,2" gives (4.5,2).
	/// </summary>
	private Vector2 ParseSVG_XY(string xy)
	{
		string[] values = xy.Split(new char[]{','});
		float x = float.Parse(values[0], CultureInfo.InvariantCulture);
		float y = float.Parse(values[1], CultureInfo.InvariantCulture);
		return new Vector2(x,y);
	}

	Vector2 Clamp(Vector2 vec, Vector2 min, Vector2 max){
		vec.x = Mathf.Clamp(vec.x, min.x, max.x);
		vec.y = Mathf.Clamp(vec.y, min.y, max.y);
		return vec;
	}

	Ellipse CreateEllipseFromInkscapeSVGPath(XmlReader reader){
		string transform =reader["transform"];
		
		// sodipodi:cx="4.6623046" sodipodi:cy="24.838867" sodipodi:rx="1.1171306" sodipodi:ry="1.1171306" 
		float cx = float.Parse(reader["sodipodi:cx"], CultureInfo.InvariantCulture);
		float cy = float.Parse(reader["sodipodi:cy"], CultureInfo.InvariantCulture);
		float rx = float.Parse(reader["sodipodi:rx"], CultureInfo.InvariantCulture);
		float ry = float.Parse(reader["sodipodi:ry"], CultureInfo.InvariantCulture);
		
		// The transform is split into tokens, and tokens[1] and tokens[2] are added as an offset;
		// "translate(3,4)" yields ["translate","3","4"], shifting the centre by (3,4).
		if(!string.IsNullOrEmpty(transform)){
			char[] sep = new char[]{'(',' ',',',')'};
			string[] tokens = transform.Split(sep, StringSplitOptions.RemoveEmptyEntries);
			float x = float.Parse(tokens[1], CultureInfo.InvariantCulture);
			float y = float.Parse(tokens[2], CultureInfo.InvariantCulture);
			cx += x;
			cy += y;
		}
		
		// Correct the x and y locations according to the inkscape origin (anchor)
		Vector2 anchor = new Vector2(anchorPoint.x * documentSize.x, anchorPoint.y * documentSize.y);
		// Example: document 100x50, anchor (0.5,0.5), cx=10, cy=20 gives (10,30)-(50,25) =
		// (-40,5).
		Vector2 center = new Vector2(cx, documentSize.y - cy) - anchor;
		Vector2 radius = new Vector2(rx, ry);
		
		return new Ellipse(center, radius);
	}

	Mesh CreateMeshFromSVGPath(string data)
	{
		string inputData = string.Empty;
		
		// Command letters and coordinate pairs are expected as separate whitespace-separated
		// tokens, e.g. "M 0,0 L 10,0 10,10 z".
		string[] tokens = data.Split((char[])null, StringSplitOptions.RemoveEmptyEntries); //split on white space character
		Vector2 prevVec = Vector2.zero;
		
		List<Vector2> points = new List<Vector2>();
		string prevToken = string.Empty;
		bool closed = false;
		// Parsing stops at the first Z, so only the first subpath becomes the mesh.
		for(int i=0; i<tokens.Length && !closed; i++)
		{
			switch(tokens[i])
			{
				case "H":
				case "h":
				case "V":
				case "v":
					Debug.LogError("untested instruction: "+tokens[i]);
					inputData += tokens[i]+" ";
					prevToken = tokens[i];
					break;
				case "M":
				case "m":
				case "L":
				case "l":
					inputData += tokens[i]+" ";
					prevToken = tokens[i];
					break;
				case "Z":
				case "z":
					closed = true;
					break;
				default:
					//check last command
					switch(prevToken)
					{
						case "M":
							prevVec = ParseSVG_XY(tokens[i]);
							points.Add(prevVec);
							// After a moveto, further pairs are treated as linetos, as SVG
							// specifies for implicit commands.
							prevToken = "L";
							break;
						case "m":
							prevVec += ParseSVG_XY(tokens[i]);
							points.Add(prevVec);
							prevToken = "l";
							break;
						case "L":
							prevVec = ParseSVG_XY(tokens[i]);
							points.Add(prevVec);
							break;
						case "l":
							prevVec += ParseSVG_XY(tokens[i]);
							points.Add(prevVec);
							break;
						case "H":
							prevVec.x = float.Parse(tokens[i], CultureInfo.InvariantCulture);
							points.Add(prevVec);
							break;
						case "h":
							prevVec.x += float.Parse(tokens[i], CultureInfo.InvariantCulture);
							points.Add(prevVec);
							break;
						case "V":
							prevVec.y = float.Parse(tokens[i], CultureInfo.InvariantCulture);
							points.Add(prevVec);
							break;
						case "v":
							prevVec.y += float.Parse(tokens[i], CultureInfo.InvariantCulture);
							points.Add(prevVec);
							break;
						default:
							Debug.Log("Unknown command: "+prevToken);
							break;
					}
					break;
			}
		}
		
		// Triangulate
		Triangulator tri = new Triangulator(points);
		int[] indices = tri.Triangulate(false);

		// Create the Vector3 vertices
		Vector3[] vertices = new Vector3[points.Count];
		
		// Create the UV's too
		Vector2[] uvs = new Vector2[points.Count];

		for (int i=0; i<vertices.Length; i++) {
			// Clamp them to the document frame
			Vector2 vec = Clamp(new Vector2(points[i].x, documentSize.y - points[i].y), Vector2.zero, documentSize);
			vertices[i] = vec - new Vector2(anchorPoint.x * documentSize.x, anchorPoint.y * documentSize.y);
			
			//uvs are, by definition, a number between 0 and 1.
			uvs[i].x = vec.x / documentSize.x;
			// Example: a 200x100 document and SVG point (50,25) flips to (50,75), giving UV
			// (0.25,0.75).
			uvs[i].y = vec.y / documentSize.y;
		}
		

		// Create the mesh
		Mesh mesh = new Mesh();
		// Vertices are assigned before triangles because Unity checks triangle indices against the
		// current vertex count.
		mesh.vertices = vertices;
		mesh.uv = uvs;
		mesh.triangles = indices;
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		
		return mesh;
	}
	
	/// <summary>
	/// Requires a mesh to have been loaded; each vertex becomes v*scale+offset in x and y, z is
	/// left alone, and normals are not recalculated.
	/// </summary>
	public void TransformMesh(Vector2 scale, Vector2 offset)
	{
		Vector3[] vertices = mesh.vertices;
		for(int i=0; i<vertices.Length; i++)
		{
			vertices[i].x = vertices[i].x*scale.x + offset.x;
			vertices[i].y = vertices[i].y*scale.y + offset.y;
		}
		mesh.vertices = vertices;
		mesh.RecalculateBounds();
	}
	
	void ReadTagPath(XmlReader reader)
	{
		string type = reader["sodipodi:type"];
		switch(type){
		case "arc":
			// The list is created lazily, so ellipses remains null for files without arcs.
			if(ellipses == null)
				ellipses = new List<Ellipse>();
			ellipses.Add(CreateEllipseFromInkscapeSVGPath(reader));
			break;
		default:
			string data = reader["d"];
			if(data != null)
			{
				this.mesh = CreateMeshFromSVGPath(data);
			}
			break;
		}
	}
	
	void ReadTagSVG(XmlReader reader)
	{
		string width = reader.GetAttribute("width");
		string height = reader.GetAttribute("height");
		// Read continues through all descendants, so path elements nested inside groups are found
		// as well.
		while( reader.Read() )
		{
			if(width != null)
				documentSize = new Vector2(float.Parse(width, CultureInfo.InvariantCulture), documentSize.y);
			if(height != null)
				documentSize = new Vector2(documentSize.x, float.Parse(height, CultureInfo.InvariantCulture));
			
			if( reader.NodeType == XmlNodeType.Element )
			{
				if(!reader.IsStartElement()) return; //the end of the svg, not a new tag
				switch( reader.Name )
				{
				case "path":
					ReadTagPath(reader);
					break;
				default:
					break;
				}
			}
		}
	}
}
