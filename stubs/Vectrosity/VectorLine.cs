// Stand-in for Vectrosity's VectorLine: keeps the line's points and style; Draw has no renderer to draw to.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
	public enum LineType
	{
		Continuous
	}

	public class VectorLine
	{
		public string name;
		/// <summary>The caller's list, so later changes to it show on the next Draw.</summary>
		public List<Vector3> points3;
		public float lineWidth;
		public LineType lineType;
		public Canvas canvas;
		public Color color = Color.white;

		public VectorLine(string name, List<Vector3> points, float width, LineType lineType)
		{
			this.name = name;
			points3 = points;
			lineWidth = width;
			this.lineType = lineType;
		}

		public void SetCanvas(Canvas canvas)
		{
			this.canvas = canvas;
		}

		public void SetColor(Color color)
		{
			this.color = color;
		}

		public void Draw()
		{
			// No renderer: the points and colour above are what a frame would show.
		}
	}
}
