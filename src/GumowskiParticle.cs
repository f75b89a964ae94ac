/*
 * Iterates the Gumowski-Mira map count times from (1, 1) in the constructor and stores each point;
 * Show then draws the stored points as 20-pixel GL points in immediate mode.
 */
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace GLSharp_template
{
	/// <summary>
	/// Gumowski-Mira アトラクタの点群
	/// </summary>
	public class GumowskiParticle
	{
		private Vector2d[] points;

		public GumowskiParticle(int count, double a, double b, double mu)
		{
			Func<double, double> f = x => mu * x + 2 * (1 - mu) * x * x / (1 + x * x);
			this.points = new Vector2d[count];
			double px = 1, py = 1;
			for (int i = 0; i < count; i++)
			{
				double nx = py + a * (1 - b * py * py) * py + f(px);
				py = -px + f(nx);
				// The new x is stored only after the new y, because the new y needs the previous
				// x.
				px = nx;
				this.points[i] = new Vector2d(px, py);
			}
		}

		public void Show()
		{
			// 距離減衰後に数ピクセルになる大きさ
			GL.PointSize(20);
			GL.Begin(PrimitiveType.Points);
			foreach (Vector2d p in this.points)
			{
				GL.Vertex2(p);
			}
			GL.End();
		}
	}
}
