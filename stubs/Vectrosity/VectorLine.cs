// Stand-in for Vectrosity's VectorLine: keeps the line's name, canvas and colour; Draw has no renderer to draw to.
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
		public Canvas canvas;
		public Color color = Color.white;

		public VectorLine(string name, List<Vector3> points, float width, LineType lineType)
		{
			this.name = name;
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
			// No renderer: nothing is drawn.
		}
	}
}
